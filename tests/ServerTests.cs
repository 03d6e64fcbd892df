using System.Net;
using System.Net.Sockets;
using Google.Protobuf;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using QualeVo.Core;
using QualeVo.Host;
using Vosk.Stt.V1;

namespace Tests;

/// <summary>Сервер распознавания на свободном loopback-порту, как его запускает Program.cs.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public SttHost Host { get; private set; } = null!;
    public SttConfig Config { get; } = new()
    {
        Port = FreePort(), ModelPath = "models/stand-in-model.gguf", ModelSha256 = "",
        ModelInstances = 2, MaxStreams = 2, PartialIntervalSec = 0.5,
    };

    internal static int FreePort()
    {
        // Port 0 lets the OS pick a port. The listener is closed on return, so another process
        // could take the port before the server binds it.
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }

    public async Task InitializeAsync()
    {
        Host = new SttHost(Config);
        await Host.StartAsync();
    }

    public Task DisposeAsync() => Host.StopAsync();

    /// <summary>Клиент принимает самоподписанный сертификат сервера.</summary>
    public GrpcChannel Channel() => GrpcChannel.ForAddress(Host.Url, new GrpcChannelOptions
    {
        HttpHandler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true },
    });
}

[Collection("stt")]
public sealed class ServerTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    internal static async Task<List<SpeechRecognitionChunk>> StreamAsync(
        AsyncDuplexStreamingCall<StreamingRecognitionRequest, StreamingRecognitionResponse> call, RecognitionSpec spec, byte[] pcm)
    {
        // The config message goes first. Audio follows in 3200-byte chunks, 0.1 s at 16 kHz.
        // Completing the request stream lets the server send its final.
        await call.RequestStream.WriteAsync(new StreamingRecognitionRequest { Config = new RecognitionConfig { Specification = spec } });
        for (var off = 0; off < pcm.Length; off += 3200)
            await call.RequestStream.WriteAsync(new StreamingRecognitionRequest
                { AudioContent = ByteString.CopyFrom(pcm, off, Math.Min(3200, pcm.Length - off)) });
        await call.RequestStream.CompleteAsync();
        var chunks = new List<SpeechRecognitionChunk>();
        await foreach (var r in call.ResponseStream.ReadAllAsync()) chunks.AddRange(r.Chunks);
        return chunks;
    }

    [Fact]
    public async Task Streaming_recognition_gives_partials_and_final_from_the_audio()
    {
        using var channel = server.Channel();
        var client = new SttService.SttServiceClient(channel);
        using var call = client.StreamingRecognize();
        var chunks = await StreamAsync(call, new RecognitionSpec { SampleRateHertz = 16000, PartialResults = true }, CoreTests.SpeechPcm16());

        Assert.Contains(chunks, c => !c.Final);
        var final = Assert.Single(chunks, c => c.Final);
        Assert.True(final.EndOfUtterance);
        Assert.StartsWith("речь ", final.Alternatives[0].Text);
        // The final's only alternative carries a confidence of 1.
        Assert.Equal(1f, final.Alternatives[0].Confidence);
    }

    [Fact]
    public async Task Health_and_info_answer_json_over_https()
    {
        using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        Assert.Equal("""{"status":"ok"}""", await http.GetStringAsync(server.Host.Url + "/health"));
        var info = await http.GetStringAsync(server.Host.Url + "/v1/info");
        // The info reflects the fixture's MaxStreams = 2 and ModelInstances = 2.
        Assert.Contains("\"max_streams\":2", info);
        Assert.Contains("\"instances\":2", info);
    }

    [Fact]
    public async Task Streams_past_max_streams_get_resource_exhausted()
    {
        using var channel = server.Channel();
        var client = new SttService.SttServiceClient(channel);
        var open = Enumerable.Range(0, server.Config.MaxStreams).Select(_ => client.StreamingRecognize()).ToList();
        // Each stream sends some audio so the server takes it up. The loop waits until all are
        // counted, so the extra stream is surely over the limit.
        foreach (var c in open) await c.RequestStream.WriteAsync(new StreamingRecognitionRequest { AudioContent = ByteString.CopyFrom(new byte[320]) });
        while (server.Host.Server!.ActiveStreams < open.Count) await Task.Delay(10);

        using var extra = client.StreamingRecognize();
        var ex = await Assert.ThrowsAsync<RpcException>(async () =>
        {
            // The refusal surfaces only when the responses are read.
            await extra.RequestStream.CompleteAsync();
            await foreach (var _ in extra.ResponseStream.ReadAllAsync()) { }
        });
        Assert.Equal(StatusCode.ResourceExhausted, ex.StatusCode);
        // Open streams are completed and drained before disposal, so later tests start with no
        // active streams.
        foreach (var c in open)
        {
            await c.RequestStream.CompleteAsync();
            await foreach (var _ in c.ResponseStream.ReadAllAsync()) { }
            c.Dispose();
        }
    }
}

[Collection("stt")]
public sealed class ServerRulesTests
{
    private sealed class WordsDecoder : IDecoder
    {
        /// <summary>
        /// The same words come back whatever audio arrives, so only the post-processing changes the
        /// text.
        /// </summary>
        public DecodeResult Transcribe(ReadOnlySpan<float> pcm16k) => new("привет двадцать пять блять", 0, 0, 0, 0);
    }

    [Theory]
    [InlineData(false, false, "привет двадцать пять блять")]
    [InlineData(true, false, "привет 25 блять")]
    [InlineData(false, true, "привет двадцать пять ***")]
    public async Task Raw_results_and_profanity_filter_change_the_final_text(bool raw, bool profanity, string expected)
    {
        var port = ServerFixture.FreePort();
        var builder = Microsoft.AspNetCore.Builder.WebApplication.CreateBuilder();
        builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(port, o => o.Protocols = Microsoft.AspNetCore.Server.Kestrel.Core.HttpProtocols.Http2));
        builder.Services.AddGrpc();
        builder.Services.AddSingleton(new SttServer(new WordsDecoder(), new QualeVo.Core.Audio.SileroVad(), new SttConfig()));
        await using var app = builder.Build();
        app.MapGrpcService<SttGrpcService>();
        await app.StartAsync();

        using var channel = GrpcChannel.ForAddress($"http://127.0.0.1:{port}");
        using var call = new SttService.SttServiceClient(channel).StreamingRecognize();
        var chunks = await ServerTests.StreamAsync(call,
            new RecognitionSpec { SampleRateHertz = 16000, RawResults = raw, ProfanityFilter = profanity }, CoreTests.SpeechPcm16());
        Assert.Equal(expected, Assert.Single(chunks, c => c.Final).Alternatives[0].Text);
        await app.StopAsync();
    }

    [Fact]
    public async Task Closing_server_refuses_new_streams_and_waits_for_active_ones()
    {
        var host = new SttHost(new SttConfig { Port = ServerFixture.FreePort(), ModelPath = "models/stand-in-model.gguf", ModelSha256 = "", ModelInstances = 1 });
        await host.StartAsync();
        using var channel = GrpcChannel.ForAddress(host.Url, new GrpcChannelOptions
            { HttpHandler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true } });
        var client = new SttService.SttServiceClient(channel);
        using var active = client.StreamingRecognize();
        await active.RequestStream.WriteAsync(new StreamingRecognitionRequest { AudioContent = ByteString.CopyFrom(new byte[320]) });
        while (host.Server!.ActiveStreams == 0) await Task.Delay(10);

        var stopping = host.StopAsync();
        // Stopping waits while a stream is still active.
        Assert.False(stopping.IsCompleted);
        using var late = client.StreamingRecognize();
        var ex = await Assert.ThrowsAsync<RpcException>(async () =>
        {
            await late.RequestStream.WriteAsync(new StreamingRecognitionRequest { AudioContent = ByteString.CopyFrom(new byte[320]) });
            await late.RequestStream.CompleteAsync();
            await foreach (var _ in late.ResponseStream.ReadAllAsync()) { }
        });
        // A stream opened during shutdown is refused with Unavailable.
        Assert.Equal(StatusCode.Unavailable, ex.StatusCode);

        await active.RequestStream.CompleteAsync();
        await foreach (var _ in active.ResponseStream.ReadAllAsync()) { }
        // Stop completes only after the active stream has ended.
        await stopping;
        Assert.False(host.IsRunning);
    }

    [Fact]
    public void Tls_self_signed_is_kept_config_pair_is_used_and_cos1_key_is_refused()
    {
        // Empty paths give a generated certificate. The second call returns the same thumbprint,
        // so it is kept on disk.
        var (first, source) = TlsSetup.EnsureCert("", "");
        Assert.Equal("сгенерирован", source);
        Assert.Equal(first.Thumbprint, TlsSetup.EnsureCert("", "").Cert.Thumbprint);

        var dir = Path.Combine(SttConfig.DefaultDir, "tls");
        // The generated pair lies under the default directory's tls folder. Given as paths, it
        // loads as the config source with the same thumbprint.
        var (cert, cfgSource) = TlsSetup.EnsureCert(Path.Combine(dir, "localhost.pem"), Path.Combine(dir, "localhost.key"));
        Assert.Equal("конфиг", cfgSource);
        Assert.Equal(first.Thumbprint, cert.Thumbprint);

        var cos1 = Path.Combine(Directory.CreateTempSubdirectory().FullName, "server.key");
        File.WriteAllText(cos1, "COS1 encrypted");
        // A key file in the COS1 form is refused.
        Assert.Throws<InvalidOperationException>(() => TlsSetup.EnsureCert(Path.Combine(dir, "localhost.pem"), cos1));
        // A missing certificate file throws FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => TlsSetup.EnsureCert(cos1 + ".crt", cos1));

        // An expired self-signed certificate on disk (same key) is replaced by a fresh one.
        using var rsa = System.Security.Cryptography.RSA.Create();
        // The saved key is reused, so only the validity dates change.
        rsa.ImportFromPem(File.ReadAllText(Path.Combine(dir, "localhost.key")));
        var request = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=localhost", rsa,
            System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        File.WriteAllText(Path.Combine(dir, "localhost.pem"),
            request.CreateSelfSigned(DateTimeOffset.UtcNow.AddYears(-3), DateTimeOffset.UtcNow.AddYears(-1)).ExportCertificatePem());
        // The certificate expired a year ago and is replaced on the next call.
        Assert.True(TlsSetup.EnsureCert("", "").Cert.NotAfter > DateTime.Now);
    }
}
