/*
 * Wraps a native speech-recognition library behind IDecoder. SttModel resolves and optionally
 * hash-checks a model file, opens one native session and serializes Transcribe calls on it with a
 * lock. SttModelPool loads several SttModel copies and lends each decode to an idle copy, blocking
 * while every copy is busy. Load has to run before Transcribe, and Dispose releases the native
 * sessions.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using QualeVo.Core.Native;

namespace QualeVo.Core;

/// <summary>результат распознавания отрезка.</summary>
public sealed record DecodeResult(string Text, long WallMs, float MelMs, float EncodeMs, float DecodeMs,
    int Status = 0, bool Truncated = false);

/// <summary>
/// Модель CrispASR (GigaAM v3 e2e RNNT, GGUF): P/Invoke поверх нативной библиотеки.
/// Сессия одна, вызовы распознавания сериализуются замком.
/// </summary>
public sealed class SttModel : IDecoder, IDisposable
{
    /// <summary>
    /// Zero means no live session. Dispose resets it to zero, so a second Dispose does not free the
    /// session again.
    /// </summary>
    private nint _session;      // нативная сессия
    private readonly object _gate = new();
    public string Version { get; }
    public string ModelPath { get; }
    public long LoadMs { get; }
    public long EffectiveMaxAudioMs { get; }

    private SttModel(nint session, string version, string path, long loadMs, long maxAudioMs)
    { _session = session; Version = version; ModelPath = path; LoadMs = loadMs; EffectiveMaxAudioMs = maxAudioMs; }

    /// <summary>
    /// Загрузка модели. Если задан ожидаемый sha256, расхождение хеша файла - отказ загрузки.
    /// </summary>
    public static SttModel Load(string path, string expectedSha256)
    {
        // Relative paths resolve against the application base directory, not the current working
        // directory.
        if (!Path.IsPathRooted(path)) path = Path.Combine(AppContext.BaseDirectory, path);
        if (!File.Exists(path)) throw new FileNotFoundException("Модель не найдена: " + path);
        // Hashing and the native open use the resolved path, while ModelPath keeps the path before
        // resolution.
        var actual = Artifacts.Resolve(path);
        // An empty or whitespace expected hash skips verification. The expected value is trimmed
        // and compared ignoring case.
        if (!string.IsNullOrWhiteSpace(expectedSha256))
        {
            var actualSha = Sha256File(actual);
            if (!actualSha.Equals(expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"sha256 модели не совпал: ожидали {expectedSha256}, получили {actualSha} ({path})");
        }

        // Backend initialization runs on every Load, so each pool copy calls it again.
        var init = TranscribeNative.transcribe_init_backends_default();
        if (init != (int)SttStatus.Ok)
            throw new InvalidOperationException("transcribe_init_backends_default: " + TranscribeNative.StatusString(init));
        var sw = Stopwatch.StartNew();
        var status = TranscribeNative.transcribe_open(actual, 0, 0, out var session);   // параметры по умолчанию
        sw.Stop();
        if (status != (int)SttStatus.Ok || session == 0)
            throw new InvalidOperationException("загрузка модели: " + TranscribeNative.StatusString(status));
        // The limits struct goes through the init call before the session fills it.
        var lim = default(TranscribeNative.SessionLimits);
        TranscribeNative.transcribe_session_limits_init(ref lim);
        TranscribeNative.transcribe_session_get_limits(session, ref lim);
        return new SttModel(session, TranscribeNative.Version(), path, sw.ElapsedMilliseconds, lim.effective_max_audio_ms);
    }

    public DecodeResult Transcribe(ReadOnlySpan<float> pcm16k)
    {
        // Returns without taking the lock or calling native code, with zero timings and an Ok
        // status.
        if (pcm16k.Length == 0) return new DecodeResult("", 0, 0, 0, 0, (int)SttStatus.Ok, false); // пустой буфер в нативный вызов не передаётся
        lock (_gate)
        {
            var sw = Stopwatch.StartNew();
            var status = TranscribeNative.transcribe_run(_session, pcm16k, pcm16k.Length, 0);
            // Three statuses count as success. Any other status throws, and the lock statement
            // still releases the gate.
            if (status != (int)SttStatus.Ok && status != (int)SttStatus.OkTruncated && status != (int)SttStatus.OkSanitized)
                throw new InvalidOperationException("transcribe_run: " + TranscribeNative.StatusString(status));
            var text = TranscribeNative.Str(TranscribeNative.transcribe_full_text(_session));
            // A result is marked truncated if either the status says so or the session's own flag
            // is set.
            var truncated = status is (int)SttStatus.OkTruncated or (int)SttStatus.OkSanitized
                            || TranscribeNative.transcribe_was_truncated(_session) != 0;
            if (truncated)
                Log.Warn($"декод усечён (статус {status} {TranscribeNative.StatusString(status)}): " +
                         $"{pcm16k.Length / 16000.0:F1} c, {text.Length} симв.");
            var t = default(TranscribeNative.Timings);
            TranscribeNative.transcribe_timings_init(ref t);
            TranscribeNative.transcribe_get_timings(_session, ref t);
            // WallMs covers the native run, fetching the text and reading the timings.
            sw.Stop();
            return new DecodeResult(text, sw.ElapsedMilliseconds, t.mel_ms, t.encode_ms, t.decode_ms, status, truncated);
        }
    }

    /// <summary>sha256 файла потоком.</summary>
    public static string Sha256File(string path)
    {
        using var fs = File.OpenRead(path);
        // Produces 64 lowercase hex characters, which Load compares case-insensitively.
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    public void Dispose()
    {
        if (_session != 0) { TranscribeNative.transcribe_session_free(_session); _session = 0; }
    }
}

/// <summary>
/// Пул экземпляров модели. Декод берёт свободный экземпляр под замком пула и возвращает его
/// по завершении; свободных нет - ждёт возврата.
/// </summary>
public sealed class SttModelPool : IDecoder, IDisposable
{
    /// <summary>потолок числа экземпляров.</summary>
    public const int MaxInstances = 32;

    /// <summary>
    /// _models is the fixed set used for Count, Version and Dispose, while _free holds only the
    /// idle copies.
    /// </summary>
    private readonly SttModel[] _models;
    private readonly long[] _loadMs;
    private readonly object _gate = new();
    private readonly Queue<SttModel> _free = new();

    private SttModelPool(List<SttModel> models, List<long> loadMs)
    {
        _models = [.. models];
        _loadMs = [.. loadMs];
        foreach (var m in _models) _free.Enqueue(m);
    }

    /// <summary>
    /// Загрузка до N экземпляров, последовательно. Провал первого экземпляра поднимает исключение;
    /// провал следующих пишется в журнал, и пул работает на уже загруженных.
    /// </summary>
    public static SttModelPool Load(string path, string expectedSha256, int instances)
    {
        // Out-of-range requests are clamped, so 0 becomes 1 and 50 becomes 32.
        var n = Math.Clamp(instances, 1, MaxInstances);
        var models = new List<SttModel>(n);
        var loadMs = new List<long>(n);
        for (var i = 0; i < n; i++)
        {
            // The exception filter lets the first copy's failure propagate. A later failure stops
            // loading, so with n = 4 and the third copy failing, the pool runs on 2.
            try
            {
                var m = SttModel.Load(path, expectedSha256);
                models.Add(m);
                loadMs.Add(m.LoadMs);
            }
            catch (Exception ex) when (models.Count > 0)
            {
                Log.Warn($"копия модели {i + 1} из {n} не загрузилась ({ex.Message}) - работаю на {models.Count}");
                break;
            }
        }
        return new SttModelPool(models, loadMs);
    }

    /// <summary>фактическое число экземпляров.</summary>
    public int Count => _models.Length;

    /// <summary>время загрузки каждого экземпляра, мс.</summary>
    public IReadOnlyList<long> LoadMsList => _loadMs;

    /// <summary>
    /// The first copy stands for all of them, since every copy is loaded from the same path and
    /// hash.
    /// </summary>
    public string Version => _models[0].Version;
    public long EffectiveMaxAudioMs => _models[0].EffectiveMaxAudioMs;

    public DecodeResult Transcribe(ReadOnlySpan<float> pcm16k)
    {
        if (pcm16k.Length == 0)
            return new DecodeResult("", 0, 0, 0, 0, (int)SttStatus.Ok, false);
        // Return sits in finally so the copy goes back to the queue even when Transcribe throws.
        var model = Rent();
        try { return model.Transcribe(pcm16k); }
        finally { Return(model); }
    }

    private SttModel Rent()
    {
        // Monitor.Wait releases the gate while waiting, and the loop re-checks the queue after
        // each wake.
        lock (_gate)
        {
            while (_free.Count == 0) Monitor.Wait(_gate);
            return _free.Dequeue();
        }
    }

    private void Return(SttModel model)
    {
        // Pulse wakes one waiter, which matches the single copy just returned.
        lock (_gate) { _free.Enqueue(model); Monitor.Pulse(_gate); }
    }

    public void Dispose()
    {
        // Disposes every loaded copy, whether it is idle or rented.
        foreach (var m in _models) m.Dispose();
    }
}
