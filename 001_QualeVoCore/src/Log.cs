namespace QualeVo.Core;

/// <summary>Журнал процесса: консоль и файл logs/&lt;prefix&gt;-yyyyMMdd.log.</summary>
public static class Log
{
    private static readonly object Gate = new();
    private static string? _file;

    /// <summary>Слушатели строк журнала; вызываются после записи, вне замка.</summary>
    public static event Action<string>? LineWritten;

    /// <summary>Путь файла журнала текущего процесса.</summary>
    public static string? FilePath => _file;

    public static void Init(string logDir, string prefix = "stt")
    {
        Directory.CreateDirectory(logDir);
        // The date is fixed at Init, so a process running past midnight keeps writing to the same
        // file.
        _file = Path.Combine(logDir, $"{prefix}-{DateTime.Now:yyyyMMdd}.log");
    }

    public static void Info(string msg) => Write("INFO", msg);
    public static void Warn(string msg) => Write("WARN", msg);
    public static void Error(string msg) => Write("ERROR", msg);

    private static void Write(string level, string msg)
    {
        // The timestamp is taken before the lock, so file order can differ slightly from timestamp
        // order under contention.
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {msg}";
        lock (Gate)
        {
            Console.WriteLine(line);
            if (_file != null)
            {
                // File errors are swallowed, but the console line is still written first.
                try { File.AppendAllText(_file, line + Environment.NewLine); }
                catch { /* журнал не должен ронять работу */ }
            }
        }
        // A listener that throws propagates to whoever logged, after the line is already written.
        LineWritten?.Invoke(line);   // вне замка: слушатели не задерживают писателей журнала
    }
}

public sealed record SttEvent(SttEventKind Kind, string Text, bool EndOfUtterance);

/// <summary>финал фразы с аудио и метриками.</summary>
public sealed record SttFinalInfo(string Text, byte[] Pcm16, int SampleRate,
    int AudioMs, int SpeechMs, int DecodeMs, double Rms, bool Retried);
