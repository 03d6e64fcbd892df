using Google.Protobuf;
using Grpc.Core;
using QualeVo.Core.Config;
using QualeVo.Core.Contracts;
using QualeVo.Core.Errors;
using QualeVo.Core.Models;
using QualeVo.Core.Serialization;
using QualeVo.Host.Services.Grpc;
using QualeVo.Host.Services.Models;
using QualeVo.Host.Services.Session;
using Vosk.Stt.V1;

namespace Tests;

[Collection("stt")]
public sealed class VoskTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task Vosk_facade_on_the_same_host_streams_window_texts_then_the_final()
    {
        using var channel = server.Channel();
        using var call = new global::Vosk.Stt.V1.Vosk.VoskClient(channel).StreamingRecognize();
        await call.RequestStream.WriteAsync(new StreamingRecognitionRequest { Config = new RecognitionConfig { Specification = new RecognitionSpec
            { SampleRateHertz = 16000, AudioEncoding = RecognitionSpec.Types.AudioEncoding.Linear16Pcm, Model = "general" } } });
        // 16000 Hz × 2 bytes × 2.5 s = 80000 bytes, which is 20 chunks of 4000 bytes (125 ms
        // each).
        var pcm = CoreTests.SpeechPcm16()[..(16000 * 2 * 5 / 2)];   // 2.5 с: два окна по 1 с и остаток
        for (var off = 0; off < pcm.Length; off += 4000)
            await call.RequestStream.WriteAsync(new StreamingRecognitionRequest
                { Audio = new AudioChunk { Content = ByteString.CopyFrom(pcm, off, Math.Min(4000, pcm.Length - off)) } });
        await call.RequestStream.CompleteAsync();
        var texts = new List<SpeechRecognitionAlternative>();
        await foreach (var r in call.ResponseStream.ReadAllAsync()) texts.Add(Assert.Single(r.Stream.PartialResult.Alternatives));

        Assert.Equal(3, texts.Count);
        Assert.All(texts, t => Assert.StartsWith("речь ", t.Text));
        // The first three words give each window's duration: two full 1 s windows, then the 0.5 s
        // remainder.
        Assert.Equal(["речь 1.00 с", "речь 1.00 с", "речь 0.50 с"], texts.Select(t => string.Join(' ', t.Text.Split(' ')[..3])));
        // The last result's word timing is measured from the start of the stream, so it runs from
        // 2 s to 2.5 s.
        Assert.Equal(2, texts[2].Words[0].StartTime.Seconds);
        Assert.Equal((2, 500_000_000), (texts[2].Words[0].EndTime.Seconds, texts[2].Words[0].EndTime.Nanos));
    }

    [Fact]
    public async Task Empty_vosk_stream_is_invalid_argument()
    {
        using var channel = server.Channel();
        using var call = new global::Vosk.Stt.V1.Vosk.VoskClient(channel).StreamingRecognize();
        await call.RequestStream.CompleteAsync();
        // A stream closed before any config message must fail with InvalidArgument.
        var ex = await Assert.ThrowsAsync<RpcException>(async () => { await foreach (var _ in call.ResponseStream.ReadAllAsync()) { } });
        Assert.Equal(StatusCode.InvalidArgument, ex.StatusCode);
    }

    [Theory]
    [InlineData(ErrorCodes.InvalidMetadata, StatusCode.InvalidArgument)]
    [InlineData(ErrorCodes.SessionNotFound, StatusCode.NotFound)]
    [InlineData(ErrorCodes.ModelNotRegistered, StatusCode.FailedPrecondition)]
    [InlineData(ErrorCodes.Timeout, StatusCode.DeadlineExceeded)]
    [InlineData(ErrorCodes.RuntimeNotInstalled, StatusCode.Unavailable)]
    [InlineData(ErrorCodes.ResultStoreFull, StatusCode.ResourceExhausted)]
    [InlineData(ErrorCodes.InferenceBackendCrash, StatusCode.Aborted)]
    [InlineData(ErrorCodes.OutputWriteFailed, StatusCode.Internal)]
    [InlineData("something_else", StatusCode.Internal)]
    public void Error_codes_map_to_grpc_statuses(string code, StatusCode expected)
    {
        // The message passes through unchanged as the status detail. Unknown codes fall back to
        // Internal.
        var ex = GrpcErrorMapper.MapException(new SttException(code, "сбой"));
        Assert.Equal(expected, ex.StatusCode);
        Assert.Equal("сбой", ex.Status.Detail);
    }

    private sealed class EchoEngine : IEngine
    {
        public Task<ResultEventEnvelope> InferWindowAsync(PcmWindow window, CancellationToken ct) => Task.FromResult(
            new ResultEventEnvelope { EventType = ResultEventType.Partial, MessageText = $"{window.Pcm16.Length}@{window.SampleRate}" });
    }

    [Fact]
    public async Task Session_manager_assembles_windows_and_finishes_with_the_rest()
    {
        var manager = new VoskSessionManager(new EchoEngine(), new EngineHostingConfig { WindowMilliseconds = 100 });
        var id = (await manager.CreateSessionAsync(null, "pcm", new Dictionary<string, string> { ["sample_rate"] = "8000" }, default)).SessionId;
        Assert.Null(manager.TryPushAudio(id, new byte[1000]));
        // The first push of 1000 bytes stays below a window; this push brings the total to 2000.
        // At 100 ms and 8000 Hz a window is 800 samples, or 1600 bytes, so 400 bytes remain.
        var window = manager.TryPushAudio(id, new byte[1000]);
        Assert.Equal(1600, window!.Pcm16.Length);
        Assert.Null(manager.TryPushAudio(id, new byte[1]));
        var final = await manager.FinishSessionAsync(id, default);
        // The rest is 401 bytes but is reported as 400, so the final result carries only whole
        // 16-bit samples.
        Assert.Equal((ResultEventType.Final, "400@8000"), (final.EventType, final.MessageText));

        await manager.CancelSessionAsync(id, default);
        Assert.Equal(ErrorCodes.SessionNotFound, Assert.Throws<SttException>(() => manager.TryPushAudio(id, [0, 0])).ErrorCode);
        // A sample_rate that is not numeric is rejected when the session is created.
        await Assert.ThrowsAsync<SttException>(() =>
            manager.CreateSessionAsync(null, null, new Dictionary<string, string> { ["sample_rate"] = "x" }, default));
    }

    [Fact]
    public async Task Session_without_audio_finishes_with_an_empty_result_and_cancel_marks_it()
    {
        var manager = new VoskSessionManager(new EchoEngine(), new EngineHostingConfig());
        var id = (await manager.CreateSessionAsync(null, null, null, default)).SessionId;
        var final = await manager.FinishSessionAsync(id, default);
        // With no audio at all, finishing yields an Unknown event with empty text rather than a
        // Final one.
        Assert.Equal((ResultEventType.Unknown, ""), (final.EventType, final.MessageText));

        var session = new VoskSession("s", 1000);
        session.EmitEvent(new ResultEventEnvelope { MessageText = "a" });
        var seen = new List<ResultEventEnvelope>();
        session.DrainEvents(new Collect(seen));
        // Draining removes the events, so the second pass adds nothing.
        session.DrainEvents(new Collect(seen));
        Assert.Single(seen);
        await session.DisposeAsync();
        Assert.Equal(SessionState.Cancelled, session.State);
    }

    private sealed class Collect(List<ResultEventEnvelope> seen) : ISessionEventObserver
    {
        public void OnEvent(ResultEventEnvelope envelope) => seen.Add(envelope);
    }
}
