/*
 * Streams captured audio to a gRPC speech-to-text service and returns the recognized text.
 * RecognizeAsync opens a bidirectional stream and starts a background reader that turns response
 * chunks into text for the callback. At the same time it feeds captured audio as request messages.
 * The first request must carry the recognition config with the sample rate that capture settles
 * on, so audio writes wait until that config is written. After capture ends, the request stream is
 * completed and the reader is drained.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Net.Client;
using Google.Protobuf;
using Vosk.Stt.V1;


namespace Host
{
    internal static class SpeechRecognizer
    {
        public static GrpcChannel CreateChannel(string endpoint)
        {
            // The server's certificate is not checked yet (self-signed, see SttHost).
            var httpHandler = new System.Net.Http.HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = System.Net.Http.HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
            };

            // The channel owns the handler, so disposing the channel releases its connections too.
            var options = new GrpcChannelOptions
            {
                HttpHandler = httpHandler,
                DisposeHttpClient = true
            };

            return GrpcChannel.ForAddress(endpoint, options);
        }


        /// <summary>
        /// Returns only the final texts, each followed by a space, then trimmed: finals "hello" and
        /// "world" give "hello world". Any trailing partial is dropped.
        /// </summary>
        public static async Task<string> RecognizeAsync(string endpoint, int seconds, Action<string> partialCallback, System.Threading.CancellationToken cancellationToken = default)
        {
            using var channel = CreateChannel(endpoint);
            var client = new SttService.SttServiceClient(channel);

            using var call = client.StreamingRecognize();

            var sbCommitted = new StringBuilder();
            var sbCurrent = new StringBuilder();

            // The reader runs while capture proceeds. It ends only when the server closes the
            // response stream.
            var receiver = Task.Run(async () =>
            {
                await foreach (var response in call.ResponseStream.ReadAllAsync())
                {
                    foreach (var chunk in response.Chunks)
                    {
                        // Only the first alternative is used. Chunks with no alternatives or empty
                        // text are skipped.
                        var text = chunk.Alternatives.Count > 0 ? chunk.Alternatives[0].Text : string.Empty;
                        if (string.IsNullOrEmpty(text)) continue;

                        // A final is appended with a trailing space and the pending partial is
                        // discarded. The callback then gets all committed text.
                        if (chunk.Final)
                        {
                            sbCommitted.Append(text).Append(' ');
                            sbCurrent.Clear();
                            partialCallback($"{sbCommitted.ToString().Trim()}");
                        }
                        else
                        {
                            // Each partial holds the whole current hypothesis, so it replaces the
                            // pending one until a final chunk clears it.
                            sbCurrent.Clear().Append(text);
                            partialCallback($"{sbCommitted}{sbCurrent}".Trim());
                        }
                    }
                }
            });

            // Audio writes await this, so the config message always goes out before any audio.
            TaskCompletionSource configSent = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

            // The first delegate receives the chosen sample rate. Its write runs on another task,
            // so capture is not held up by it.
            await WaveIn.CaptureWithFallbackAsync(seconds, sampleRateToSend =>
            {
                Task.Run(async () =>
                {
                    try
                    {
                        await call.RequestStream.WriteAsync(new StreamingRecognitionRequest
                        {
                            Config = new RecognitionConfig
                            {
                                Specification = new RecognitionSpec
                                {
                                    SampleRateHertz = sampleRateToSend,
                                    PartialResults = true,
                                }
                            }
                        });
                        configSent.TrySetResult();
                    }
                    catch (Exception ex)
                    {
                        // A failed config write faults configSent, so every following audio write
                        // rethrows that exception.
                        configSent.TrySetException(ex);
                    }
                });
            }, async chunk =>
            {
                await configSent.Task;
                await call.RequestStream.WriteAsync(new StreamingRecognitionRequest
                {
                    AudioContent = ByteString.CopyFrom(chunk)
                });
            }, cancellationToken);
            
            // Ending the request stream signals that no more audio will come. The reader loop only
            // finishes after the response stream closes.
            await call.RequestStream.CompleteAsync();
            await receiver;
            return sbCommitted.ToString().Trim();
        }

    }
}
