using System.Diagnostics;
using Google.Protobuf;
using Grpc.Core;
using Localization;
using Vosk.Stt.V1;

namespace Host;

/// <summary>Предложение автоподбора: потоки синтеза и распознавания, копии модели и отчёт.</summary>
internal sealed record BenchmarkResult(int TtsStreams, int SttStreams, int ModelInstances, string Summary, string Details)
{
    public int GetTtsStreams() => TtsStreams;
    public int GetSttStreams() => SttStreams;
    public int GetModelInstances() => ModelInstances;
    public string GetSummary() => Summary;
    public string GetDetails() => Details;
}

/// <summary>
/// Автоподбор: снимает ограничения, замеряет запущенные сервер синтеза и распознаватель при 1, 2,
/// 4 … параллельных потоках и предлагает наибольшее число потоков, при котором ещё растёт
/// пропускная способность (синтез) или держится запас по реальному времени (распознавание).
/// </summary>
internal static class StreamBenchmark
{
    /// <summary>Секунд аудио в одном потоке замера распознавания.</summary>
    private const double SttAudioSeconds = 3;
    /// <summary>Поток распознавания должен обрабатываться хотя бы вдвое быстрее реального времени.</summary>
    private const double MaxRealTimeFactor = 0.5;
    private const string SampleText = "Проверка скорости синтеза речи.";

    public static async Task<BenchmarkResult> RunAsync(int port, Func<Task<int?>> applyAutoTtsStreams,
        Func<int, Task<string?>> applySttInstances, Action<string> setStatus, CancellationToken ct)
    {
        // Levels stop at the smaller of the core count and the model pool maximum.
        var limit = Math.Min(Environment.ProcessorCount, QualeVo.Core.SttModelPool.MaxInstances);
        var details = new List<string>();

        setStatus("Синтез: снимаю ограничение потоков и перезапускаю сервер…");
        // If no new port comes back, the current port is measured.
        var ttsPort = await applyAutoTtsStreams() ?? port;
        var tts = await MeasureTtsAsync(ttsPort, limit, details, setStatus, ct);

        setStatus($"Распознавание: перезапуск с {limit} копиями модели…");
        var sttUrl = await applySttInstances(limit);
        var stt = sttUrl is null ? 0 : await MeasureSttAsync(sttUrl, limit, details, setStatus, ct);
        if (sttUrl is null) details.Add("распознавание не запустилось - потоки не замерены");

        // At least one model copy is kept, even when no recognition level passed.
        var instances = Math.Clamp(stt, 1, QualeVo.Core.SttModelPool.MaxInstances);
        var summary = $"Синтез: {(tts == 0 ? "без ограничения" : tts + " пот.")}, распознавание: {stt} пот., копий модели {instances}";
        setStatus(summary);
        return new BenchmarkResult(tts, stt, instances, summary, string.Join("; ", details));
    }

    /// <summary>
    /// Powers of two below the limit, then the limit itself. A limit of 6 gives 1, 2, 4, 6; a limit
    /// of 1 gives just 1.
    /// </summary>
    private static IEnumerable<int> Levels(int limit)
    {
        for (var n = 1; n < limit; n *= 2) yield return n;
        yield return limit;
    }

    /// <summary>Наибольший уровень, на котором пропускная способность выросла хотя бы на 10 %; отказ синтеза - 0 (без ограничения).</summary>
    private static async Task<int> MeasureTtsAsync(int port, int limit, List<string> details, Action<string> setStatus, CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        var url = $"http://127.0.0.1:{port}/{StringTable.GetString316()}?{StringTable.GetString107()}={Uri.EscapeDataString(SampleText)}";
        int best = 0;
        double bestRate = 0;
        foreach (var n in Levels(limit))
        {
            setStatus($"Синтез: {n} параллельных запросов…");
            var clock = Stopwatch.StartNew();
            // n identical requests are sent at once; throughput is n divided by the wall time of
            // the whole batch.
            var responses = await Task.WhenAll(Enumerable.Range(0, n).Select(_ => http.GetAsync(url, ct)));
            var failed = responses.FirstOrDefault(r => !r.IsSuccessStatusCode);
            if (failed != null)
            {
                details.Add($"синтез при {n}: ответ {(int)failed.StatusCode}");
                // A failed response keeps the previous best level, which is 0 when the first level
                // fails.
                break;
            }
            var rate = n / clock.Elapsed.TotalSeconds;
            details.Add($"синтез при {n}: {rate:0.00} запр./с");
            // Each step must gain at least 10 %: after 2.0 req/s the next needs 2.2. The first
            // level always passes because bestRate starts at 0.
            if (rate < bestRate * 1.1) break;
            (best, bestRate) = (n, rate);
        }
        return best;
    }

    /// <summary>Наибольший уровень, на котором все потоки уложились в MaxRealTimeFactor.</summary>
    private static async Task<int> MeasureSttAsync(string url, int limit, List<string> details, Action<string> setStatus, CancellationToken ct)
    {
        // 3 s at 16 kHz is 48000 samples, or 96000 bytes.
        var audio = TestSignal(16000, SttAudioSeconds);
        int best = 0;
        foreach (var n in Levels(limit))
        {
            setStatus($"Распознавание: {n} параллельных потоков…");
            var clock = Stopwatch.StartNew();
            await Task.WhenAll(Enumerable.Range(0, n).Select(_ => StreamAsync(url, audio, ct)));
            // Wall time over audio length: 1.2 s for 3 s of audio is 0.4 and passes; 1.8 s is 0.6
            // and stops.
            var factor = clock.Elapsed.TotalSeconds / SttAudioSeconds;
            details.Add($"распознавание при {n}: {factor:0.00} реального времени");
            if (factor > MaxRealTimeFactor) break;
            best = n;
        }
        return best;
    }

    private static async Task StreamAsync(string url, byte[] audio, CancellationToken ct)
    {
        using var channel = SpeechRecognizer.CreateChannel(url);
        using var call = new SttService.SttServiceClient(channel).StreamingRecognize(cancellationToken: ct);
        await call.RequestStream.WriteAsync(new StreamingRecognitionRequest
            { Config = new RecognitionConfig { Specification = new RecognitionSpec { SampleRateHertz = 16000, PartialResults = true } } });
        // The first message carries only the config. Each chunk of 3200 bytes is 1600 samples, or
        // 0.1 s at 16 kHz.
        for (var offset = 0; offset < audio.Length; offset += 3200)
            await call.RequestStream.WriteAsync(new StreamingRecognitionRequest
                { AudioContent = ByteString.CopyFrom(audio, offset, Math.Min(3200, audio.Length - offset)) });
        await call.RequestStream.CompleteAsync();
        // The responses are drained, so the timing covers the whole recognition.
        await foreach (var _ in call.ResponseStream.ReadAllAsync(ct)) { }
    }

    /// <summary>Гласноподобный сигнал (основной тон с гармониками, слоги по 0,2 с), PCM 16 бит.</summary>
    private static byte[] TestSignal(int rate, double seconds)
    {
        var samples = new float[(int)(rate * seconds)];
        for (var i = 0; i < samples.Length; i++)
        {
            var t = (double)i / rate;
            // A half-sine rises from zero and returns to zero every 0.2 s.
            var envelope = Math.Sin(Math.PI * (t % 0.2) / 0.2);
            // 1.8 is the sum of the harmonic amplitudes 1 + 0.5 + 0.3, so the peak stays within
            // 0.3.
            samples[i] = (float)(envelope * 0.3 * (Math.Sin(2 * Math.PI * 140 * t) + 0.5 * Math.Sin(2 * Math.PI * 280 * t) + 0.3 * Math.Sin(2 * Math.PI * 700 * t)) / 1.8);
        }
        return Accentuation.WavWriter.ToPcm16(samples);
    }
}
