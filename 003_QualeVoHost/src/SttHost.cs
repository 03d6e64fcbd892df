/*
 * Starts and stops an HTTPS server for speech recognition. StartAsync prepares a certificate,
 * loads a model pool sized from the config and builds one SttServer around it. It then binds
 * Kestrel listeners from BindAddress, registers two gRPC facades that share the pool plus /health
 * and /v1/info, starts the app and logs server stats every 10 seconds. A non-null _app marks the
 * host as running. It is set only after a successful start, so StartAsync can be retried after a
 * failure. StopAsync stops the timer, refuses new sessions, waits briefly for active ones, then
 * stops the app and disposes the server.
 */
using QualeVo.Core;
using QualeVo.Core.Audio;
using QualeVo.Core.Contracts;
using QualeVo.Host.DependencyInjection;
using QualeVo.Host.Services.Engine;
using Grpc.AspNetCore.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace QualeVo.Host;

/// <summary>Хост gRPC-сервиса Vosk-совместимого распознавания (h2/ALPN, TLS).</summary>
public sealed class SttHost(SttConfig cfg)
{
    private WebApplication? _app;
    private PeriodicTimer? _statsTimer;

    /// <summary>
    /// Copied into the SttServer when StartAsync creates it, so setting it later does not reach a
    /// running server.
    /// </summary>
    public Action<SttFinalInfo>? FinalObserver { set; get; }   // подключается до StartAsync
    public string Url => $"https://127.0.0.1:{cfg.Port}";     // loopback-only, https
    public int Port => cfg.Port;
    public SttServer? Server { get; private set; }     // диагностика: состояние модели/сессий
    public bool IsRunning => _app is not null;

    public async Task StartAsync(CancellationToken ct = default)
    {
        if (_app is not null) throw new InvalidOperationException("STT-хост уже запущен");

        var (cert, tlsSource) = TlsSetup.EnsureCert(cfg.TlsCert, cfg.TlsKey);
        // A warning with subject, expiry and thumbprint is logged only for these two certificate
        // sources.
        if (tlsSource is "конфиг" or "сгенерирован")
            Log.Warn($"TLS: сертификат не из поставки ({tlsSource}): {cert.Subject}, до {cert.NotAfter:yyyy-MM-dd}, " +
                     $"thumbprint={cert.Thumbprint}");

        // For example, 4 instances with max_streams 2 give min(4, 2) = 2 copies, while max_streams
        // 0 keeps the instance count. The result is then clamped to 1..SttModelPool.MaxInstances,
        // so 0 instances still loads one copy.
        var copies = Math.Clamp(cfg.MaxStreams > 0 ? Math.Min(cfg.ModelInstances, cfg.MaxStreams)
                                                   : cfg.ModelInstances, 1, SttModelPool.MaxInstances);
        // лимит потоков должен воплощаться в ресурсах: свыше max_streams копии модели не нужны (иначе лимит
        // на бумаге, а фактическая параллельность - min(лимит, копии))
        if (copies != cfg.ModelInstances)
            Log.Info($"копий модели {copies} вместо {cfg.ModelInstances}: при {cfg.MaxStreams} потоках " +
                     "распознавания лишние копии не используются");
        var pool = SttModelPool.Load(cfg.ModelPath, cfg.ModelSha256, copies);
        Log.Info($"движок: transcribe.cpp {pool.Version}, загрузка {string.Join("+", pool.LoadMsList)} мс, окно {pool.EffectiveMaxAudioMs} мс; " +
                 $"max_streams={cfg.MaxStreams}, " +
                 $"партиалы {cfg.PartialIntervalSec} c, тишина {cfg.SilenceChunksToEnd}×0.4 c, " +
                 $"preroll {cfg.PrerollSec} c, кап {cfg.MaxUtteranceSec} c, VAD {cfg.VadThreshold}");

        // The same object is registered as a singleton below, so SttGrpcService and the Server
        // property share its sessions and counters.
        var server = new SttServer(pool, new SileroVad(null), cfg) { FinalObserver = FinalObserver };
        Server = server;

        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();   // своё логирование
        var exposed = !IsLoopback(cfg.BindAddress);
        builder.WebHost.ConfigureKestrel(k =>
        {
            // A null address becomes empty, which IsLoopback treats as loopback.
            var bind = (cfg.BindAddress ?? "").Trim();
            if (IsLoopback(bind))
                k.ListenLocalhost(cfg.Port, o => UseTls(o, cert));
            else if (bind.Equals("any", StringComparison.OrdinalIgnoreCase))
                k.ListenAnyIP(cfg.Port, o => UseTls(o, cert));
            else if (IPAddress.TryParse(bind, out var ip))
            {
                k.Listen(ip, cfg.Port, o => UseTls(o, cert));
                // A specific non-loopback address also gets a localhost listener on the same port,
                // so the host itself can still reach Url.
                if (!IPAddress.IsLoopback(ip))
                    k.ListenLocalhost(cfg.Port, o => UseTls(o, cert));  // внутренняя связь хоста по loopback
            }
            else
            {
                Log.Error($"BindAddress «{cfg.BindAddress}» не разобран (ожидается 127.0.0.1, «any» или IP) - слушаю только 127.0.0.1");
                k.ListenLocalhost(cfg.Port, o => UseTls(o, cert));
            }
        });
        builder.Services.AddGrpc();
        builder.Services.AddSingleton(server);
        builder.Services.AddQualeVoHost().AddVoskSttProtocol();
        builder.Services.AddSingleton<IEngine>(new DecoderEngine(pool));   // второй фасад - на том же пуле моделей

        var app = builder.Build();
        app.MapGrpcService<SttGrpcService>();
        app.MapVoskGrpcService();
        // Returns ok whenever the app answers; it does not query the model or the sessions.
        app.MapGet("/health", () => Results.Json(new { status = "ok" }));
        app.MapGet("/v1/info", () => Results.Json(new
        {
            model = "GigaAM v3 e2e RNNT Q8_0 (transcribe.cpp)", sample_rate = 16000,
            max_utterance_sec = cfg.MaxUtteranceSec, partial_interval_sec = cfg.PartialIntervalSec,
            max_streams = cfg.MaxStreams,
            instances = server.ModelInstances
        }));

        try
        {
            await app.StartAsync(ct);
        }
        catch
        {
            // A failed start (the port in use, say) releases the host and the loaded models.
            await app.DisposeAsync();
            // Server is cleared and _app was never set, so IsRunning stays false and StartAsync
            // may be called again.
            server.Dispose();
            Server = null;
            throw;
        }
        _app = app;
        Log.Info($"слушаю https://{(exposed ? cfg.BindAddress.Trim() : "127.0.0.1")}:{cfg.Port} (h2/ALPN, TLS); /health и /v1/info доступны по HTTPS");
        if (exposed)
            Log.Info($"ВНИМАНИЕ: распознавание доступно из сети ({cfg.BindAddress}); клиент пока не проверяет " +
                     "сертификат - только доверенная локальная сеть, порт придётся открыть правилом фаервола");
        var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
        _statsTimer = timer;
        // The loop ends when StopAsync disposes the timer, because WaitForNextTickAsync then
        // returns false.
        _ = Task.Run(async () => { while (await timer.WaitForNextTickAsync()) server.LogStats(); });
    }

    /// <summary>
    /// Waits for the app to shut down but does not call StopAsync, so draining and disposal are
    /// left to the caller.
    /// </summary>
    public async Task RunAsync()
    {
        await StartAsync();
        await WaitForShutdownAsync();
    }

    /// <summary>Пусто, localhost, 127.0.0.1 или ::1 - только loopback.</summary>
    private static bool IsLoopback(string bind)
    {
        return string.IsNullOrWhiteSpace(bind) || bind.Trim().Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
               bind.Trim() is "127.0.0.1" or "::1";
    }

    /// <summary>
    /// HTTP/2 carries gRPC and HTTP/1.1 lets plain HTTPS clients reach /health and /v1/info. ALPN
    /// in the TLS handshake picks the protocol for each connection.
    /// </summary>
    private static void UseTls(ListenOptions o, X509Certificate2 cert)
        { o.Protocols = HttpProtocols.Http1AndHttp2; o.UseHttps(cert); }

    /// <summary>
    /// Before a start, or after StopAsync, this completes at once.
    /// </summary>
    public Task WaitForShutdownAsync() => _app?.WaitForShutdownAsync() ?? Task.CompletedTask;

    /// <summary>Сколько ждать завершения активных сеансов перед остановкой: сеанс в работе не обрывается посреди речи.</summary>
    private static readonly TimeSpan DrainTimeout = TimeSpan.FromSeconds(5);
    public async Task StopAsync(TimeSpan? timeout = null)
    {
        _statsTimer?.Dispose();
        _statsTimer = null;
        var app = _app;
        if (app is null) return;
        // Clearing _app before the drain makes IsRunning false right away and makes a repeated
        // StopAsync return immediately.
        _app = null;
        var server = Server;
        server?.BeginClosing();         // новых сеансов нет
        // The drain wait is fixed at DrainTimeout. The timeout argument only bounds app.StopAsync,
        // with 10 seconds by default.
        if (server is not null && !await server.WaitIdleAsync(DrainTimeout))
            Log.Info($"STT: за {DrainTimeout.TotalSeconds:0} с не освободилось потоков: {server.ActiveStreams} - " +
                     "останавливаюсь, не дожидаясь (реплика будет оборвана)");
        using var cts = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(10));
        await app.StopAsync(cts.Token);
        await app.DisposeAsync();
        // The server is disposed only after the app has been stopped and disposed.
        Server?.Dispose();
        Server = null;
        Log.Info("STT-хост остановлен");
    }
}
