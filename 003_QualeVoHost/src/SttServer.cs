using QualeVo.Core;
using QualeVo.Core.Audio;
using Grpc.Core;

namespace QualeVo.Host;

/// <summary>
/// Держит общее состояние процесса: декодер, VAD и счётчик активных обязательств (лимит
/// по числу потоков и graceful shutdown). На каждый входящий поток поставляется свой
/// <see cref="SttSession"/> — ноль общего состояния аудио.
/// </summary>
public sealed class SttServer
{
    private readonly IDecoder _decoder;
    private readonly SileroVad _vad;
    private readonly SttConfig _cfg;

    /// <summary>
    /// One lock guards both _active and the _closing check in Admit, so a stream can never be
    /// admitted after WaitIdleAsync has seen zero.
    /// </summary>
    private readonly object _admitLock = new();
    private int _active;            // занятые слоты
    private volatile bool _closing;

    // Накопительные счётчики и последние записанные значения — чтобы спокойный сервер не плодил однообразных строк.
    private readonly object _statsLock = new();
    private long _finals, _partials, _audioMs, _decodeMs, _decodeCount;
    private long _loggedFinals = -1, _loggedPartials = -1;
    private DateTime _lastStatsAt = DateTime.MinValue;
    private readonly DateTime _started = DateTime.Now;

    public SttServer(IDecoder decoder, SileroVad vad, SttConfig cfg)
    {
        _decoder = decoder;
        _vad = vad;
        _cfg = cfg;
        ModelInstances = decoder is SttModelPool pool ? pool.Count : 1;
    }

    /// <summary>Начать штатное закрытие: новые обязательства отказываются.</summary>
    public void BeginClosing() => _closing = true;

    /// <summary>Дождаться, пока все обязательства завершатся, не дольше таймаута.</summary>
    public async Task<bool> WaitIdleAsync(TimeSpan timeout)
    {
        // Polls every 50 ms. It returns false on timeout, and streams still running at that point
        // keep their slots.
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            lock (_admitLock)
                if (_active == 0) return true;
            if (DateTime.UtcNow >= deadline) return false;
            await Task.Delay(50).ConfigureAwait(false);
        }
    }

    public Lease Admit()
    {
        lock (_admitLock)
        {
            // The closing check comes before the limit check, so during shutdown clients get
            // Unavailable rather than ResourceExhausted.
            if (_closing) throw new RpcException(new Status(StatusCode.Unavailable, "server is shutting down"));
            // MaxStreams of zero or less means no limit.
            if (_cfg.MaxStreams > 0 && _active >= _cfg.MaxStreams)
                throw new RpcException(new Status(StatusCode.ResourceExhausted,
                    $"too many concurrent streams: {_active} >= {_cfg.MaxStreams}"));
            _active++;
        }

        // The slot is already counted, so the caller must dispose the Lease exactly once. A second
        // Dispose decrements again and frees a slot it does not own.
        return new Lease(this);
    }

    /// <summary>Наблюдатель финалов, передаётся каждой новой сессии.</summary>
    public Action<SttFinalInfo>? FinalObserver { get; set; }

    public SttSession CreateSession()
    {
        var s = new SttSession(_decoder, _vad, _cfg);
        // The observer is read once, so a concurrent change to FinalObserver affects only sessions
        // created later.
        var obs = FinalObserver;
        if (obs != null) s.FinalObserver = obs;
        return s;
    }

    public int ActiveStreams { get { lock (_admitLock) return _active; } }
    public int MaxStreams => _cfg.MaxStreams;
    /// <summary>Сколько копий модели стоит в памяти.</summary>
    public int ModelInstances { get; }

    public void Dispose()
    {
        (_decoder as IDisposable)?.Dispose();
        _vad.Dispose();
    }

    public void OnFinal() { lock (_statsLock) _finals++; }
    public void OnPartial() { lock (_statsLock) _partials++; }
    public void OnAudio(int ms) { lock (_statsLock) _audioMs += ms; }
    public void OnDecode(long wallMs) { lock (_statsLock) { _decodeMs += wallMs; _decodeCount++; } }

    /// <summary>
    /// Сводка: жив ли процесс и нагружен ли.
    /// Пишет только если что-то случилось: простаивающий сервер не заполняет журнал.
    /// </summary>
    public void LogStats()
    {
        int active;
        // The two locks are taken one after the other and never nested, so the snapshot may mix
        // counts from slightly different moments.
        lock (_admitLock) active = _active;

        long finals, partials, audioMs, decodeMs, decodeCount;
        lock (_statsLock)
        {
            finals = _finals;
            partials = _partials;
            audioMs = _audioMs;
            decodeMs = _decodeMs;
            decodeCount = _decodeCount;
        }

        // An idle, unchanged server still logs once every 10 minutes to show it is alive. The
        // _logged* fields start at -1 so the first call always logs.
        if (active == 0 && finals == _loggedFinals && partials == _loggedPartials
            && DateTime.Now - _lastStatsAt < TimeSpan.FromMinutes(10))
            return;

        _loggedFinals = finals;
        _loggedPartials = partials;
        _lastStatsAt = DateTime.Now;

        var up = DateTime.Now - _started;
        // Guards against dividing by zero before any decode. Example: 4500 ms over 3 windows
        // prints 1500.
        var decode = decodeCount > 0
            ? $"декод в среднем {decodeMs / (double)decodeCount:F0} мс (окон {decodeCount})"
            : "декода не было";

        // Whole hours, then minutes and seconds: 26 hours of uptime shows as 26:00:00.
        Log.Info($"STATS работает {(int)up.TotalHours:00}:{up:mm\\:ss} · потоков {active}/{(_cfg.MaxStreams > 0 ? _cfg.MaxStreams.ToString() : "без ограничений")}" +
                 (ModelInstances > 1 ? $", копий модели {ModelInstances}" : "") +
                 $" · финалов {finals}, промежуточных {partials} · аудио {audioMs / 1000.0:F1} с · {decode}");
    }

    public sealed class Lease : IDisposable
    {
        private readonly SttServer _owner;
        internal Lease(SttServer owner) => _owner = owner;

        public void Dispose()
        {
            // Decrements without a floor, so an extra Dispose drives _active below zero.
            lock (_owner._admitLock) _owner._active--;
        }
    }
}
