/*
 * Serves one bidirectional streaming recognition call. The first request supplies model, encoding
 * and sample rate, and a session is opened from them. Each audio chunk then goes to the session
 * manager; whenever a full window is ready the engine runs and the result is streamed back. A
 * final transcript response closes the call. Failures are turned into RpcException, and the
 * session is cancelled on every exit once it exists, keyed by its id in the shared session
 * manager.
 */
using System.Runtime.CompilerServices;
using Grpc.Core;
using QualeVo.Core.Contracts;
using QualeVo.Core.Errors;
using QualeVo.Core.Models;
using QualeVo.Host.Services.Models;
using Vosk.Stt.V1;

namespace QualeVo.Host.Services.Grpc;

/// <summary>
/// gRPC service implementation for yandex.cloud.tw.offline.stt.v1.Vosk/StreamingRecognize.
/// </summary>
public sealed class VoskSttServiceImpl : global::Vosk.Stt.V1.Vosk.VoskBase
{
    private readonly IEngine _engine;
    private readonly ISessionManager _sessionManager;
    private readonly ILogger<VoskSttServiceImpl> _logger;

    public VoskSttServiceImpl(
        IEngine engine,
        ISessionManager sessionManager,
        ILogger<VoskSttServiceImpl> logger)
    {
        _engine = engine;
        _sessionManager = sessionManager;
        _logger = logger;
    }

    public override async Task StreamingRecognize(
        IAsyncStreamReader<StreamingRecognitionRequest> requestStream,
        IServerStreamWriter<StreamingRecognitionResponse> responseStream,
        ServerCallContext context)
    {
        // Stays null until the session is created, so the finally block skips cancellation when
        // the call fails before that point, such as on an empty stream.
        string? sessionId = null;
        try
        {
            // Incremental read: only the first message should have config
            // Read the first message to get config/model if present
            if (!await requestStream.MoveNext(context.CancellationToken))
            {
                // An empty request stream is rejected before any session exists; the RpcException
                // catch rethrows it unchanged.
                throw new RpcException(new Status(StatusCode.InvalidArgument, "No request received"));
            }

            var firstRequest = requestStream.Current;

            string? model = null;
            string? mediaTypeHint = null;
            Dictionary<string, string>? metadata = null;

            // Without Config or Specification, model, hint and metadata all stay null and the
            // session manager receives nulls; the log then shows "default".
            if (firstRequest.Config != null)
            {
                var spec = firstRequest.Config.Specification;
                if (spec != null)
                {
                    model = spec.Model;
                    // MapAudioEncoding returns "pcm" for every value, so this hint never varies.
                    mediaTypeHint = MapAudioEncoding(spec.AudioEncoding);
                    // Extract sample rate from protocol-level fields
                    if (spec.SampleRateHertz > 0)
                        metadata = new Dictionary<string, string> { ["sample_rate"] = spec.SampleRateHertz.ToString() };
                }
            }

            // Audio is only pushed after the session exists, because every push is addressed by
            // its id.
            var session = await _sessionManager.CreateSessionAsync(model, mediaTypeHint, metadata, context.CancellationToken);
            sessionId = session.SessionId;

            _logger.LogInformation("StreamingRecognize session started: {SessionId}, Model: {Model}", sessionId, model ?? "default");

            // Process the first chunk if it has audio
            if (firstRequest.ChunkCase == StreamingRecognitionRequest.ChunkOneofCase.Audio &&
                !firstRequest.Audio.Content.IsEmpty)
            {
                // The first message may carry audio as well as config; empty audio is skipped here
                // and in the loop.
                await PushAudioAndProcessAsync(sessionId, firstRequest.Audio.Content.ToByteArray(), responseStream, context.CancellationToken);
            }

            // Process remaining messages
            while (await requestStream.MoveNext(context.CancellationToken))
            {
                var request = requestStream.Current;

                // Only Audio chunks are acted on; Config in a later message and any other chunk
                // case are ignored, so settings can only come from the first message.
                switch (request.ChunkCase)
                {
                    case StreamingRecognitionRequest.ChunkOneofCase.Audio:
                        if (!request.Audio.Content.IsEmpty)
                        {
                            await PushAudioAndProcessAsync(sessionId, request.Audio.Content.ToByteArray(), responseStream, context.CancellationToken);
                        }
                        break;

                    case StreamingRecognitionRequest.ChunkOneofCase.None:
                        break;
                }
            }

            // Finish the session — flush final result
            var finalTranscriptEvent = await _sessionManager.FinishSessionAsync(sessionId, context.CancellationToken);
            // Exactly one final response is written after the client half-closes, even if earlier
            // windows already produced responses.
            await responseStream.WriteAsync(BuildGrpcResponse(finalTranscriptEvent));

            _logger.LogInformation("StreamingRecognize session ended: {SessionId}", sessionId);
        }
        catch (RpcException)
        {
            throw; // Let gRPC handle these directly
        }
        catch (SttException ex)
        {
            _logger.LogError(ex, "STT error in StreamingRecognize session {SessionId}", sessionId);
            // Known engine errors keep their category through GrpcErrorMapper instead of becoming
            // Internal.
            throw GrpcErrorMapper.MapException(ex);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("StreamingRecognize session cancelled: {SessionId}", sessionId);
            throw; // Let gRPC handle cancellation
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unhandled error in StreamingRecognize session {SessionId}", sessionId);
            // Any other exception becomes Internal, with its message exposed in the status detail.
            throw new RpcException(new Status(StatusCode.Internal, $"Internal error: {ex.Message}"));
        }
        finally
        {
            if (sessionId != null)
            {
                // Runs after a normal finish too, so the session is released on success, failure
                // and cancellation alike.
                await _sessionManager.CancelSessionAsync(sessionId, context.CancellationToken);
            }
        }
    }

    /// <summary>
    /// Pushes audio data to the session assembler, invokes the engine if a complete
    /// window is ready, and writes any result events to the response stream.
    /// </summary>
    private async Task PushAudioAndProcessAsync(
        string sessionId,
        byte[] data,
        IServerStreamWriter<StreamingRecognitionResponse> responseStream,
        CancellationToken ct)
    {
        // Check if there's a complete fragment ready and invoke the engine
        var window = _sessionManager.TryPushAudio(sessionId, data);
        // Null means the pushed bytes did not yet complete a window; they stay buffered in the
        // session until a later push.
        if (window != null)
        {
            // The engine runs inline, so the next request is not read until this window's
            // inference and response write finish.
            var result = await _engine.InferWindowAsync(window, ct);

            // Emit result to the session for finish/flush consumption
            _sessionManager.EmitToSession(sessionId, result);

            // Build and write gRPC response
            if (result.EventType != ResultEventType.Unknown)
            {
                // Results of type Unknown are still recorded in the session above but are not sent
                // to the client.
                var grpcResponse = BuildGrpcResponse(result);
                await responseStream.WriteAsync(grpcResponse);
            }
        }
    }

    /// <summary>
    /// Builds a gRPC StreamingRecognitionResponse from a result event envelope.
    /// </summary>
    private static StreamingRecognitionResponse BuildGrpcResponse(ResultEventEnvelope result)
    {
        // Every response, including the final one, is wrapped as a PartialResult.
        var stream = new SpeechRecognitionResult
        {
            PartialResult = new SpeechRecognitionPartialResult()
        };

        // Build alternatives from WordResults or MessageText
        var alternatives = new List<SpeechRecognitionAlternative>();

        // When word timings exist, the alternative holds the words and still takes its text from
        // MessageText; word times convert seconds to Duration, e.g. 1.25 becomes 1 s and 250000000
        // ns.
        if (result.WordResults.Count > 0)
        {
            var words = result.WordResults.Select(w => new WordInfo
            {
                Word = w.Word,
                StartTime = Google.Protobuf.WellKnownTypes.Duration.FromTimeSpan(TimeSpan.FromSeconds(w.StartSecond)),
                EndTime = Google.Protobuf.WellKnownTypes.Duration.FromTimeSpan(TimeSpan.FromSeconds(w.EndSecond))
            }).ToList();

            var alternative = new SpeechRecognitionAlternative
            {
                Words = { words },
                Text = result.MessageText
            };
            alternatives.Add(alternative);
        }
        else if (!string.IsNullOrEmpty(result.MessageText))
        {
            var alternative = new SpeechRecognitionAlternative
            {
                Text = result.MessageText
            };
            alternatives.Add(alternative);
        }

        // If there are no words and the text is empty, the response carries zero alternatives.
        stream.PartialResult.Alternatives.Add(alternatives);

        return new StreamingRecognitionResponse
        {
            Stream = stream
        };
    }

    /// <summary>
    /// Maps the yandex.cloud.tw.offline.stt.v1 AudioEncoding protocol enum to an internal format string.
    /// </summary>
    private static string MapAudioEncoding(RecognitionSpec.Types.AudioEncoding encoding)
    {
        // Linear16Pcm and every other encoding map to "pcm".
        return encoding switch
        {
            RecognitionSpec.Types.AudioEncoding.Linear16Pcm => "pcm",
            _ => "pcm"
        };
    }
}
