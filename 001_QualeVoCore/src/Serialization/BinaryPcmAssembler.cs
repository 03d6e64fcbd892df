namespace QualeVo.Core.Serialization;

/// <summary>Окно PCM 16-бит LE моно и его начало от начала потока, с.</summary>
public sealed record PcmWindow(byte[] Pcm16, int SampleRate, double StartSecond);

/// <summary>
/// Собирает присланные куски PCM 16-бит в окна заданной длины (по частоте потока).
/// </summary>
public sealed class BinaryPcmAssembler(int windowMilliseconds)
{
    private readonly List<byte> _buffer = [];
    private long _emittedBytes;

    /// <summary>Частота потока, Гц.</summary>
    public int SampleRate { get; set; } = 16000;

    /// <summary>Байт в окне: целое число сэмплов, не меньше одного.</summary>
    public int WindowBytes => Math.Max(1, (int)((long)SampleRate * windowMilliseconds / 1000)) * 2;

    /// <summary>Добавляет кусок; отдаёт окно, когда набрано, иначе null.</summary>
    public PcmWindow? Push(ReadOnlySpan<byte> data)
    {
        _buffer.AddRange(data);
        return _buffer.Count >= WindowBytes ? Take(WindowBytes) : null;
    }

    /// <summary>Отдаёт всё, что осталось (целые сэмплы), или null, если пусто.</summary>
    public PcmWindow? Flush() => _buffer.Count >= 2 ? Take(_buffer.Count & ~1) : null;

    private PcmWindow Take(int count)
    {
        var window = new PcmWindow(_buffer.GetRange(0, count).ToArray(), SampleRate, _emittedBytes / 2.0 / SampleRate);
        _buffer.RemoveRange(0, count);
        _emittedBytes += count;
        return window;
    }
}
