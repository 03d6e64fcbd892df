/*
 * Turns speech requests into HTTP responses. SpeechStreamResult hands SpeechService.SpeakAsync
 * three callbacks: one sets the content type and starts a streamed response, one writes and
 * flushes each chunk, and one writes a whole encoded body with its length. Failures that occur
 * before the response has started become short text replies with status 400, 503 or 500.
 * MessageFormatter chooses the content type and, for WAV, puts a header in front of the PCM.
 * NoCacheJsonResult writes a list of strings as JSON with headers that forbid caching.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Localization;

namespace Host
{
    internal static class MessageFormatter
    {
        /// <summary>
        /// For raw PCM the type is two fixed pieces with the sample rate between them, so it
        /// changes with the rate. WAV uses one fixed type that carries no rate.
        /// </summary>
        public static string FormatContentType(int sampleRate, bool isWav)
        {
            if (!isWav)
            {
                return $"{StringTable.GetString95()}{sampleRate}{StringTable.GetString96()}";
            }

            return StringTable.GetString97();
        }

        /// <summary>
        /// The body FormatContentType names: a WAV file, or the raw 16-bit PCM.
        /// </summary>
        public static byte[] EncodeAudio(byte[] pcm16, int sampleRate, bool isWav)
        {
            // The WAV header is sized from pcm16.Length and built into a new array ahead of the
            // samples. Raw PCM returns the caller's array unchanged.
            return isWav ? [.. Accentuation.WavWriter.WriteWavHeader(sampleRate, pcm16.Length), .. pcm16] : pcm16;
        }
    }

    internal sealed class SpeechStreamResult : IResult
    {
        private readonly SpeechService speechService;
        private readonly SpeechRequest request;

        public SpeechStreamResult(SpeechService speechService, SpeechRequest request)
        {
            this.speechService = speechService;
            this.request = request;
        }

        public async Task ExecuteAsync(HttpContext httpContext)
        {
            // Bundling the response, the abort token and the owner lets the three callbacks reach
            // the request and the response without taking extra parameters.
            StreamContext streamContext = new StreamContext
            {
                Owner = this,
                Response = httpContext.Response,
                RequestAborted = httpContext.RequestAborted
            };

            try
            {
                await speechService.SpeakAsync(
                    request,
                    streamContext.StartResponse,
                    streamContext.WriteBody,
                    streamContext.WriteEncodedBody);
            }
            // Once streaming has started no status can be set, so these errors go to the last
            // handler, which logs them.
            catch (InvalidRequestException) when (!streamContext.Response.HasStarted)
            {
                await WriteTextAsync(streamContext.Response, 400, StringTable.GetString596());
            }
            catch (ArgumentException) when (!streamContext.Response.HasStarted)
            {
                await WriteTextAsync(streamContext.Response, 400, StringTable.GetString597());
            }
            catch (EngineUnavailableException) when (!streamContext.Response.HasStarted)
            {
                await WriteTextAsync(streamContext.Response, 503, StringTable.GetString127());
            }
            catch (LicenseExpiredException) when (!streamContext.Response.HasStarted)
            {
                await WriteTextAsync(streamContext.Response, 503, StringTable.GetString27());
            }
            catch (Exception ex)
            {
                Logger.LogWarning(StringTable.GetString609() + ex.Message);
                if (!streamContext.Response.HasStarted)
                {
                    await WriteTextAsync(streamContext.Response, 500, StringTable.GetString599());
                }
            }
        }

        private static async Task WriteTextAsync(HttpResponse response, int statusCode, string text)
        {
            response.StatusCode = statusCode;
            response.ContentType = StringTable.GetString589();
            await response.WriteAsync(text);
        }

        private sealed class StreamContext
        {
            public HttpResponse Response;
            public SpeechStreamResult Owner;
            public CancellationToken RequestAborted;

            /// <summary>
            /// The content type is set before StartAsync because the headers are fixed once the
            /// response starts.
            /// </summary>
            internal async Task StartResponse()
            {
                Response.ContentType = MessageFormatter.FormatContentType(Owner.request.GetSampleRate(), Owner.request.IsWav());
                await Response.StartAsync(RequestAborted);
            }

            internal async Task WriteBody(byte[] bytes)
            {
                // Flushing after every chunk sends the audio to the client at once instead of
                // buffering it. Both calls stop if the client aborts.
                await Response.Body.WriteAsync(bytes, RequestAborted);
                await Response.Body.FlushAsync(RequestAborted);
            }

            /// <summary>
            /// This path sets the content type and an exact Content-Length, so it works only while
            /// the headers are still unsent. In practice this means it is used instead of
            /// StartResponse, not after it.
            /// </summary>
            internal async Task WriteEncodedBody(byte[] bytes)
            {
                byte[] encoded = MessageFormatter.EncodeAudio(bytes, Owner.request.GetSampleRate(), Owner.request.IsWav());
                Response.ContentType = MessageFormatter.FormatContentType(Owner.request.GetSampleRate(), Owner.request.IsWav());
                Response.ContentLength = encoded.Length;
                await Response.Body.WriteAsync(encoded, RequestAborted);
            }
        }
    }

    internal sealed class NoCacheJsonResult(IReadOnlyList<string> value) : IResult
    {
        private readonly IReadOnlyList<string> value = value;

        public async Task ExecuteAsync(HttpContext httpContext)
        {
            // The three no-cache headers are set before the JSON body is written, since headers
            // have to come before the body.
            httpContext.Response.Headers.CacheControl = StringTable.GetString610();
            httpContext.Response.Headers.Pragma = StringTable.GetString611();
            httpContext.Response.Headers.Expires = StringTable.GetString118();
            await httpContext.Response.WriteAsJsonAsync(value);
        }
    }
}
