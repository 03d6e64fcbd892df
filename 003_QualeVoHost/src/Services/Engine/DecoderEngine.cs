using QualeVo.Core;
using QualeVo.Core.Audio;
using QualeVo.Core.Contracts;
using QualeVo.Core.Models;
using QualeVo.Core.Serialization;

namespace QualeVo.Host.Services.Engine;

/// <summary>
/// Движок фасада Vosk: декодирует окно тем же декодером (пулом моделей), что и <see cref="SttServer"/>.
/// Слова результата получают границы своего окна.
/// </summary>
public sealed class DecoderEngine(IDecoder decoder) : IEngine
{
    public Task<ResultEventEnvelope> InferWindowAsync(PcmWindow window, CancellationToken ct) => Task.Run(() =>
    {
        var pcm = SttSession.Pcm16ToFloat(window.Pcm16);
        var text = decoder.Transcribe(Resampler.Resample(pcm, window.SampleRate, 16000)).Text.Trim();
        if (text.Length == 0) return new ResultEventEnvelope();
        var end = window.StartSecond + (double)pcm.Length / window.SampleRate;
        return new ResultEventEnvelope
        {
            EventType = ResultEventType.Partial,
            MessageText = text,
            WordResults = [.. text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(w => new WordResult(w, window.StartSecond, end))],
        };
    }, ct);
}
