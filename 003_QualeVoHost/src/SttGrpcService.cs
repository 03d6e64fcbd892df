/*
 * Serves the duplex streaming recognition call. Each call holds an admission lease and its own
 * session, applies Config messages to that session, feeds it audio chunks and writes the events
 * each chunk produces straight back to the client. When the client ends its stream, the session is
 * flushed and a summary of audio length, lag and response counts is logged. Each written event
 * passes through Map, which updates the shared server counters and applies the text options from
 * the latest Config.
 */
using System.Diagnostics;
using QualeVo.Core;
using QualeVo.Core.PostProcess;
using Grpc.Core;
using Vosk.Stt.V1;

namespace QualeVo.Host;

/// <summary>gRPC-фасад STT в Vosk-совместимом протоколе (уверенность всегда 1).</summary>
public sealed class SttGrpcService(SttServer server) : SttService.SttServiceBase
{
    public override async Task StreamingRecognize(
        IAsyncStreamReader<StreamingRecognitionRequest> requestStream,
        IServerStreamWriter<StreamingRecognitionResponse> responseStream,
        ServerCallContext context)
    {
        // The lease is disposed when the method exits by any path, including cancellation or a
        // failed write.
        using var lease = server.Admit();
        var session = server.CreateSession();
        var ct = context.CancellationToken;
        var audioMs = 0;
        var finals = 0;
        var partials = 0;
        var denorm = false;           // «числа цифрами» (raw_results)
        var profanity = false;        // фильтр мата
        Stopwatch? wall = null;       // непрерывный хронометр: отставание = wall - audioMs/1000

        // If the call is cancelled, the loop throws, so the flush and the summary below are
        // skipped for that session.
        await foreach (var req in requestStream.ReadAllAsync(ct))
        {
            switch (req.StreamingRequestCase)
            {
                case StreamingRecognitionRequest.StreamingRequestOneofCase.Config:
                    // A Config without a specification is ignored. A later Config overwrites the
                    // rate and options for the audio that follows it.
                    var spec = req.Config?.Specification;
                    if (spec != null)
                    {
                        session.SetConfig((int)spec.SampleRateHertz, spec.PartialResults);
                        denorm = spec.RawResults;     // raw_results == true => нормализация (денормализация) включена
                        profanity = spec.ProfanityFilter;
                        Log.Info($"сеанс: начат · {DescribeSpec(spec)}");
                    }
                    break;
                case StreamingRecognitionRequest.StreamingRequestOneofCase.AudioContent:
                    var bytes = req.AudioContent.ToByteArray();
                    // The clock starts at the first audio chunk, so idle time between Config and
                    // audio does not count as lag.
                    wall ??= Stopwatch.StartNew();
                    // Each two bytes count as one sample, so 3200 bytes at 16000 Hz give 1600 *
                    // 1000 / 16000 = 100 ms. Integer division drops each chunk's remainder, and
                    // Math.Max keeps a zero rate from dividing by zero.
                    audioMs += bytes.Length / 2 * 1000 / Math.Max(1, session.RateHz);
                    var sw = Stopwatch.StartNew();      // измеряем САМ вызов Feed: список событий строится до await
                    var produced = session.Feed(bytes);
                    sw.Stop();
                    server.OnAudio(bytes.Length / 2 * 1000 / Math.Max(1, session.RateHz));
                    if (sw.ElapsedMilliseconds > 50) server.OnDecode(sw.ElapsedMilliseconds);
                    await WriteEvents(produced);
                    break;
            }
        }

        // Runs only after the client has closed its request stream, so events the session still
        // holds reach the client before the call ends.
        await WriteEvents(session.Flush());

        // «отставание 0.0 с» - нижний порог, а не факт: клиента, присылающего аудио быстрее реального времени, отстающим не считаем
        var audioSec = audioMs / 1000.0;
        // With no audio the clock is null and lag is 0. For example, 12.3 s of wall time for 10.0
        // s of audio gives lag 2.3, which also triggers the warning below. 3 s for 10 s gives -7,
        // which is shown as 0,0 with the faster-client note.
        var lag = wall?.Elapsed.TotalSeconds - audioSec ?? 0;
        var lagReal = Math.Max(0, lag);
        var lagText = lagReal > 0.05
            ? $"отставание {lagReal:0.0} с"
            : (lag < -0.5 ? "отставание 0,0 с (клиент быстрее реального времени)" : "отставание 0,0 с");
        Log.Info($"сеанс: завершён · {audioSec:0.0} с аудио · {lagText} · " +
                 $"ответов: финальных {finals}, промежуточных {partials}");
        if (lagReal > 2.0)
            Log.Info($"распознавание не успевает за реальным временем: отставание {lagReal:0.0} с " +
                     $"на {audioSec:0.0} с аудио");

        async Task WriteEvents(IReadOnlyList<SttEvent> events)
        {
            // A gRPC response stream allows only one pending write, so each write is awaited
            // before the next.
            foreach (var e in events)   // пишем по одному, без списка Task
            {
                // Every event that is not Final is counted as a partial.
                if (e.Kind == SttEventKind.Final) finals++; else partials++;
                await responseStream.WriteAsync(Map(e, denorm, profanity), ct);
            }
        }
    }

    /// <summary>Короткая сводка спецификации распознавания для журнала.</summary>
    private static string DescribeSpec(RecognitionSpec spec)
    {
        // For example, 16000 Hz is shown as "16 кГц", followed by each enabled option.
        var parts = new List<string> { $"{spec.SampleRateHertz / 1000.0:0.#} кГц" };
        if (spec.PartialResults) parts.Add("промежуточные результаты");
        if (spec.RawResults) parts.Add("числа цифрами");
        if (spec.ProfanityFilter) parts.Add("фильтр мата");
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Counts the event on the server before any text change. Numbers are converted first, so the
    /// filter censors the converted text.
    /// </summary>
    private StreamingRecognitionResponse Map(SttEvent e, bool denorm, bool profanity)
    {
        if (e.Kind == SttEventKind.Final) server.OnFinal(); else server.OnPartial();
        var text = e.Text;
        // «числа цифрами» (raw_results == true)
        if (denorm) text = Numberator.Convert(text);
        if (profanity) text = MatFilter.Censor(text);
        return new StreamingRecognitionResponse
        {
            Chunks =
            {
                new SpeechRecognitionChunk
                {
                    Alternatives = { new SpeechRecognitionAlternative { Text = text, Confidence = 1f } },
                    Final = e.Kind == SttEventKind.Final,
                    EndOfUtterance = e.EndOfUtterance,
                }
            }
        };
    }
}
