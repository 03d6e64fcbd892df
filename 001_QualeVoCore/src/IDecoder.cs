using System;

namespace QualeVo.Core;

/// <summary>Распознаватель 16 kHz моно-аудио.</summary>
public interface IDecoder
{
    /// <summary>
    /// Input must already be mono at 16 kHz; Resampler and Wav.ReadMono produce that form.
    /// </summary>
    DecodeResult Transcribe(ReadOnlySpan<float> pcm16k);
}

/// <summary>Вид события распознавания.</summary>
public enum SttEventKind
{
    /// <summary>Промежуточный результат.</summary>
    Partial,
    /// <summary>Окончательный результат.</summary>
    Final,
}
