/*
 * Runs a load test with a set number of concurrent streams and writes every event as one text line
 * to an output file. In one mode each stream repeatedly GETs an audio URL over HTTP until its time
 * runs out. In the other mode each stream opens a gRPC streaming-recognition call and sends 16-bit
 * mono PCM in chunks paced to real time. That audio is read from a WAV file or downloaded, then
 * repeated to length. All stream tasks log through one lock-guarded list and share one Stopwatch,
 * so their timestamps can be compared. The exit code is 2 when there is no output path or the file
 * can't be written, 3 when any failure was counted, and 0 otherwise.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Grpc.Core;
using Grpc.Net.Client;
using Vosk.Stt.V1;

namespace Host;

internal static class Transcriber
{
    public const string LoadGenFlag = "--loadgen";

    /// <summary>
    /// True when the table string appears anywhere in args; its position and any following value
    /// are ignored.
    /// </summary>
    public static bool IsLoadGen(string[] args)
    {
        return Array.IndexOf(args, Localization.StringTable.GetString32()) >= 0;
    }

    /// <summary>
    /// Parses options, writes header lines, runs every stream and sums the failures the streams
    /// return, then writes the collected lines. The output file is written even after an unknown
    /// mode or an exception, so a failed run still leaves a log.
    /// </summary>
    public static async Task<int> RunAsync(string[] args)
    {
        string mode = GetArg(args, Localization.StringTable.GetString44()) ?? Localization.StringTable.GetString52();
        string? outputPath = GetArg(args, Localization.StringTable.GetString48());
        // An output path is required, because the log goes only to that file.
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            Console.Error.WriteLine(Localization.StringTable.GetString406());
            return 2;
        }

        // Options are clamped where a zero or negative value would break the loops: at least one
        // stream, chunks of at least 20 ms and a stagger of zero or more.
        int streams = Math.Max(1, GetArg(args, Localization.StringTable.GetString46(), 1));
        ThreadPoolConfig.RaiseMinThreads(streams);
        double durationSeconds = GetArg(args, Localization.StringTable.GetString47(), 10.0);
        int chunkMilliseconds = Math.Max(20, GetArg(args, Localization.StringTable.GetString407(), 130));
        double waitSeconds = GetArg(args, Localization.StringTable.GetString408(), 8.0);
        // Partial results are on unless the table flag is present.
        bool partialResults = Array.IndexOf(args, Localization.StringTable.GetString409()) < 0;
        double staggerSeconds = Math.Max(0.0, GetArg(args, Localization.StringTable.GetString50(), 0.0));
        string label = GetArg(args, Localization.StringTable.GetString410()) ?? Localization.StringTable.GetString10();
        // The default target depends on the mode, since one mode speaks HTTP and the other speaks
        // gRPC.
        string target = GetArg(args, Localization.StringTable.GetString45()) ?? ((mode == Localization.StringTable.GetString353()) ? Localization.StringTable.GetString400() : Localization.StringTable.GetString411());
        List<string> lines = new();
        object lockObject = new();
        Stopwatch clock = Stopwatch.StartNew();
        int failures = 0;

        // Stream tasks call this concurrently, so adding to the list is serialized on lockObject.
        void Log(string value)
        {
            lock (lockObject) lines.Add(value);
        }

        Log(Localization.StringTable.GetString412() + mode);
        Log(Localization.StringTable.GetString413() + Sanitize(label));
        Log(Localization.StringTable.GetString414() + target);
        Log(Localization.StringTable.GetString415() + Format(streams));
        Log(Localization.StringTable.GetString416() + Format(durationSeconds));
        Log(Localization.StringTable.GetString417() + Format(chunkMilliseconds));
        Log(Localization.StringTable.GetString418() + (partialResults ? 1 : 0));
        Log(Localization.StringTable.GetString419() + Format(staggerSeconds));
        Log(Localization.StringTable.GetString420() + DateTime.Now.ToString(Localization.StringTable.GetString421()));

        try
        {
            if (mode == Localization.StringTable.GetString353())
            {
                string model = GetArg(args, Localization.StringTable.GetString401()) ?? Localization.StringTable.GetString402();
                int sampleRate = GetArg(args, Localization.StringTable.GetString53(), 8000);
                double minIntervalSeconds = GetArg(args, Localization.StringTable.GetString49(), 0.0);
                Log(Localization.StringTable.GetString422() + Format(sampleRate));
                Log(Localization.StringTable.GetString423() + Format(minIntervalSeconds));
                int[] results = await Task.WhenAll(Enumerable.Range(0, streams).Select(index => RequestLoopAsync(index, target, model, sampleRate, durationSeconds, minIntervalSeconds, staggerSeconds, clock, Log)));
                failures = results.Sum();
            }
            else if (mode == Localization.StringTable.GetString52())
            {
                (byte[] audio, int sampleRate) = await LoadAudioAsync(args, durationSeconds);
                Log(Localization.StringTable.GetString422() + Format(sampleRate));
                // Audio length in ms is bytes / 2 per sample / rate. For example, 160000 bytes at
                // 8000 Hz gives 160000*1000/16000 = 10000 ms.
                Log(Localization.StringTable.GetString424() + Format(audio.Length * 1000L / (2L * sampleRate)));
                int[] results = await Task.WhenAll(Enumerable.Range(0, streams).Select(index => StreamAudioAsync(index, target, audio, sampleRate, chunkMilliseconds, durationSeconds, waitSeconds, partialResults, staggerSeconds, clock, Log)));
                failures = results.Sum();
            }
            else
            {
                Log(Localization.StringTable.GetString425() + Sanitize(mode) + Localization.StringTable.GetString153());
                failures = 1;
            }
        }
        catch (Exception ex)
        {
            Log(Localization.StringTable.GetString426() + Describe(ex));
            // Any failures already counted are kept, and the run still ends up with at least one.
            failures = Math.Max(1, failures);
        }

        Log(Localization.StringTable.GetString427() + Format(streams) + Localization.StringTable.GetString428() + Format(failures) + Localization.StringTable.GetString428() + Format(clock.ElapsedMilliseconds));
        try
        {
            // Lines are joined with the table separator plus one trailing separator, written as
            // UTF-8 with no byte-order mark.
            File.WriteAllText(outputPath, string.Join(Localization.StringTable.GetString348(), lines) + Localization.StringTable.GetString348(), new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(Localization.StringTable.GetString429() + ex.Message);
            return 2;
        }
        return failures == 0 ? 0 : 3;
    }

    /// <summary>
    /// Sends GET requests one after another until this stream's deadline and returns how many
    /// requests threw. A completed response with an error status code is logged with that code and
    /// isn't counted as a failure.
    /// </summary>
    private static async Task<int> RequestLoopAsync(int index, string baseUrl, string model, int sampleRate, double durationSeconds, double minIntervalSeconds, double staggerSeconds, Stopwatch clock, Action<string> log)
    {
        int failures = 0;
        using HttpClient http = new();
        http.Timeout = TimeSpan.FromSeconds(120);

        if (staggerSeconds > 0.0 && index > 0)
        {
            // Start times are spread out by stream index. With a 0.5 s stagger, stream 3 waits 1.5
            // s and stream 0 starts at once.
            await Task.Delay(TimeSpan.FromSeconds(index * staggerSeconds));
        }

        string url = $"{baseUrl.TrimEnd('/')}{Localization.StringTable.GetString403()}{Uri.EscapeDataString(model)}{Localization.StringTable.GetString404()}{sampleRate}{Localization.StringTable.GetString405()}";
        // The deadline is taken after the stagger, so every stream runs for the full duration from
        // its own start.
        long deadline = clock.ElapsedMilliseconds + (long)(durationSeconds * 1000.0);

        while (clock.ElapsedMilliseconds < deadline)
        {
            long started = clock.ElapsedMilliseconds;
            try
            {
                using HttpResponseMessage response = await http.GetAsync(url);
                long finished = clock.ElapsedMilliseconds;
                // A response with no Content-Length header is logged as length 0.
                int length = (int)response.Content.Headers.ContentLength.GetValueOrDefault();
                log(Localization.StringTable.GetString440() + Format(index) + Localization.StringTable.GetString428() + Format(started) + Localization.StringTable.GetString428() + Format(finished) + Localization.StringTable.GetString428() + Format((int)response.StatusCode) + Localization.StringTable.GetString428() + Format(length));
            }
            catch (Exception ex)
            {
                failures++;
                log(Localization.StringTable.GetString430() + Format(index) + Localization.StringTable.GetString428() + Describe(ex));
            }

            // Example: with a 2 s interval, a request that took 500 ms waits 1500 ms more. A
            // request slower than the interval leaves remaining at zero or below, and the next
            // request goes out at once.
            if (minIntervalSeconds > 0.0)
            {
                // Pads each request out to at least the minimum interval. A wait that would go past
                // the deadline ends the loop instead.
                long remaining = (long)(minIntervalSeconds * 1000.0) - (clock.ElapsedMilliseconds - started);
                if (remaining > 0 && clock.ElapsedMilliseconds + remaining < deadline)
                {
                    await Task.Delay((int)remaining);
                }
                else if (remaining > 0)
                {
                    break;
                }
            }
        }

        return failures;
    }

    /// <summary>
    /// Runs one recognition session. A reader task logs every response, and this method sends the
    /// config and then fixed-size audio chunks on a fixed schedule. It then closes the request
    /// stream, waits for the reader and logs the transcript and pacing figures. Send errors and a
    /// reader timeout are counted as failures; errors inside the reader are only logged.
    /// </summary>
    private static async Task<int> StreamAudioAsync(int index, string endpoint, byte[] audio, int sampleRate, int chunkMilliseconds, double durationSeconds, double waitSeconds, bool partialResults, double staggerSeconds, Stopwatch clock, Action<string> log)
    {
        int failures = 0;
        // Bytes per chunk are 2 per 16-bit sample. With integer division, 8000 Hz at 130 ms gives
        // 8000*130/1000*2 = 2080.
        int chunkBytes = sampleRate * chunkMilliseconds / 1000 * 2;
        long lastSentTimestamp = 0;
        long bytesSent = 0;
        long totalLagMs = 0;
        long maxLagMs = 0;
        int chunksSent = 0;

        if (staggerSeconds > 0.0 && index > 0)
        {
            await Task.Delay(TimeSpan.FromSeconds(index * staggerSeconds));
        }

        using GrpcChannel channel = SpeechRecognizer.CreateChannel(endpoint);
        SttService.SttServiceClient client = new(channel);
        using AsyncDuplexStreamingCall<StreamingRecognitionRequest, StreamingRecognitionResponse> call = client.StreamingRecognize();
        StringBuilder transcript = new();

        async Task ReadResponsesAsync()
        {
            try
            {
                await foreach (StreamingRecognitionResponse response in call.ResponseStream.ReadAllAsync())
                {
                    foreach (SpeechRecognitionChunk chunk in response.Chunks)
                    {
                        string text = chunk.Alternatives.Count > 0 ? chunk.Alternatives[0].Text : Localization.StringTable.GetString10();
                        if (chunk.Final && text.Length > 0)
                        {
                            lock (transcript) transcript.Append(text).Append(' ');
                        }
                        // bytesSent is a long that the send loop writes from another task.
                        // Interlocked keeps the read from tearing, so the logged audio position is
                        // one the sender really reached.
                        long sent = Interlocked.Read(ref bytesSent);
                        log(Localization.StringTable.GetString679() + Format(index) + Localization.StringTable.GetString428() + (chunk.Final ? Localization.StringTable.GetString84() : Localization.StringTable.GetString680()) + Localization.StringTable.GetString428() + Format(clock.ElapsedMilliseconds) + Localization.StringTable.GetString428() + Format(sent * 1000L / (2L * sampleRate)) + Localization.StringTable.GetString428() + Format(text.Length));
                    }
                }
            }
            catch (Exception ex)
            {
                log(Localization.StringTable.GetString430() + Format(index) + Localization.StringTable.GetString428() + Describe(ex));
            }
        }

        // The reader starts before anything is sent, so responses are read while the audio is
        // still going out.
        Task reader = Task.Run(ReadResponsesAsync);

        try
        {
            await call.RequestStream.WriteAsync(new StreamingRecognitionRequest {
                Config = new RecognitionConfig {
                    Specification = new RecognitionSpec {
                        SampleRateHertz = sampleRate,
                        PartialResults = partialResults
                    }
                }
            });
        }
        catch (Exception ex)
        {
            // A config failure is counted, but the send loop still runs.
            failures++;
            log(Localization.StringTable.GetString430() + Format(index) + Localization.StringTable.GetString428() + Describe(ex));
        }

        // firstSendMs on the shared clock and startTimestamp in raw ticks mark the same moment,
        // which lets lastSentMs be turned back into clock milliseconds later.
        long firstSendMs = clock.ElapsedMilliseconds;
        long startTimestamp = Stopwatch.GetTimestamp();
        long nextTimestamp = startTimestamp;
        long intervalTicks = (long)(chunkMilliseconds / 1000.0 * Stopwatch.Frequency);
        // For 10 s at 8000 Hz, 10*8000*2 = 160000 bytes.
        long targetBytes = (long)(durationSeconds * sampleRate) * 2;
        int offset = 0;

        try
        {
            // Sending stops at targetBytes or when a whole chunk no longer fits in the buffer. A
            // trailing partial chunk is never sent.
            while (offset < targetBytes && offset + chunkBytes <= audio.Length)
            {
                long beforeSend = Stopwatch.GetTimestamp();
                await call.RequestStream.WriteAsync(new StreamingRecognitionRequest {
                    AudioContent = Google.Protobuf.ByteString.CopyFrom(audio, offset, chunkBytes)
                });

                long afterSend = Stopwatch.GetTimestamp();
                // Lag is how late this send began compared with its scheduled slot; sends that
                // start early add nothing.
                long lagMs = (beforeSend - nextTimestamp) * 1000L / Stopwatch.Frequency;
                if (lagMs > 0)
                {
                    totalLagMs += lagMs;
                    if (lagMs > maxLagMs) maxLagMs = lagMs;
                }

                offset += chunkBytes;
                chunksSent++;
                Interlocked.Exchange(ref bytesSent, offset);
                lastSentTimestamp = afterSend;
                // The next slot advances from the fixed schedule rather than from now. A late send
                // therefore doesn't push back later slots, and the delay below shrinks to catch
                // up.
                nextTimestamp += intervalTicks;

                long remaining = nextTimestamp - Stopwatch.GetTimestamp();
                if (remaining > 0)
                {
                    await Task.Delay(TimeSpan.FromSeconds((double)remaining / Stopwatch.Frequency));
                }
            }
        }
        catch (Exception ex)
        {
            failures++;
            log(Localization.StringTable.GetString430() + Format(index) + Localization.StringTable.GetString428() + Describe(ex));
        }

        try
        {
            await call.RequestStream.CompleteAsync();
        }
        catch (Exception ex)
        {
            log(Localization.StringTable.GetString430() + Format(index) + Localization.StringTable.GetString428() + Describe(ex));
        }

        try
        {
            // If the reader does not finish in time, it is left running and the stream counts a
            // failure. Leaving the using block then disposes the call while the reader may still
            // be reading, so the transcript is read under its lock.
            await reader.WaitAsync(TimeSpan.FromSeconds(waitSeconds));
        }
        catch (TimeoutException)
        {
            failures++;
            log(Localization.StringTable.GetString430() + Format(index) + Localization.StringTable.GetString431() + Format(waitSeconds) + Localization.StringTable.GetString432());
        }

        // Stays 0 when no chunk was sent. Otherwise the tick gap since the first send is converted
        // to ms and added to firstSendMs.
        long lastSentMs = (lastSentTimestamp == 0) ? 0 : firstSendMs + (lastSentTimestamp - startTimestamp) * 1000L / Stopwatch.Frequency;
        string transcriptText;
        lock (transcript) transcriptText = transcript.ToString().Trim();
        log(Localization.StringTable.GetString433() + Format(index) + Localization.StringTable.GetString428() + Sanitize(transcriptText));
        log(Localization.StringTable.GetString434() + Format(index) + Localization.StringTable.GetString435() + Format(chunksSent) + Localization.StringTable.GetString436() + Format(totalLagMs) + Localization.StringTable.GetString437() + Format(maxLagMs) + Localization.StringTable.GetString428() + Localization.StringTable.GetString438() + Format(lastSentMs) + Localization.StringTable.GetString439() + Format(bytesSent * 1000L / (2L * sampleRate)));

        return failures;
    }

    /// <summary>
    /// Returns 16-bit audio of exactly seconds*rate samples. Shorter input is tiled: 50000 bytes
    /// into 160000 are copied at 0, 50000, 100000 and 150000, and the last copy takes only 10000
    /// bytes. Longer input is cut off. Empty input is returned as it is, because tiling it could
    /// never fill the buffer.
    /// </summary>
    private static byte[] RepeatToLength(byte[] audio, double seconds, int sampleRate)
    {
        int length = (int)(seconds * sampleRate) * 2;
        if (audio.Length == 0) return audio;
        if (audio.Length == length) return audio;

        byte[] result = new byte[length];
        for (int position = 0; position < result.Length; position += audio.Length)
        {
            Array.Copy(audio, 0, result, position, Math.Min(audio.Length, result.Length - position));
        }
        return result;
    }

    /// <summary>
    /// A file path takes priority. Otherwise the bytes downloaded from the same URL pattern the
    /// HTTP mode uses are taken as raw 16-bit mono samples at the requested rate.
    /// </summary>
    private static async Task<(byte[] audio, int sampleRate)> LoadAudioAsync(string[] args, double seconds)
    {
        string? path = GetArg(args, Localization.StringTable.GetString399());
        if (!string.IsNullOrWhiteSpace(path))
        {
            (byte[] samples, int rate) = ReadWav(path);
            return (RepeatToLength(samples, seconds, rate), rate);
        }
        int sampleRate = GetArg(args, Localization.StringTable.GetString53(), 8000);
        string baseUrl = GetArg(args, Localization.StringTable.GetString54()) ?? Localization.StringTable.GetString400();
        using HttpClient http = new();
        http.Timeout = TimeSpan.FromSeconds(180);
        string model = GetArg(args, Localization.StringTable.GetString401()) ?? Localization.StringTable.GetString402();
        byte[] downloaded = await http.GetByteArrayAsync($"{baseUrl.TrimEnd('/')}{Localization.StringTable.GetString403()}{Uri.EscapeDataString(model)}{Localization.StringTable.GetString404()}{sampleRate}{Localization.StringTable.GetString405()}");
        return (RepeatToLength(downloaded, seconds, sampleRate), sampleRate);
    }

    /// <summary>
    /// Reads a RIFF-style chunk list and returns the 16-bit sample bytes of the first channel
    /// together with the sample rate.
    /// </summary>
    private static (byte[] samples, int sampleRate) ReadWav(string path)
    {
        byte[] data = File.ReadAllBytes(path);

        // Requires at least 44 bytes, plus matching four-byte tags at offsets 0 and 8.
        if (data.Length < 44 || Encoding.ASCII.GetString(data, 0, 4) != Localization.StringTable.GetString33() || Encoding.ASCII.GetString(data, 8, 4) != Localization.StringTable.GetString34())
            throw new InvalidOperationException(Localization.StringTable.GetString35() + Path.GetFileName(path) + Localization.StringTable.GetString36());

        // These defaults hold if no matching header chunk comes before the sample chunk.
        int sampleRate = 16000;
        int channels = 1;
        int bitsPerSample = 16;
        int dataOffset = -1;
        int dataLength = 0;
        int position = 12;
        while (position + 8 <= data.Length)
        {
            string chunkId = Encoding.ASCII.GetString(data, position, 4);
            int chunkSize = BitConverter.ToInt32(data, position + 4);
            int chunkStart = position + 8;
            if (chunkId == Localization.StringTable.GetString37())
            {
                // Channel count, sample rate and bit depth are read from offsets 2, 4 and 14 of
                // the chunk body. A channel count of 0 or less is treated as 1.
                channels = Math.Max(1, (int)BitConverter.ToInt16(data, chunkStart + 2));
                sampleRate = BitConverter.ToInt32(data, chunkStart + 4);
                bitsPerSample = BitConverter.ToInt16(data, chunkStart + 14);
            }
            else if (chunkId == Localization.StringTable.GetString38())
            {
                dataOffset = chunkStart;
                // The length is clamped to the bytes actually present in the file.
                dataLength = Math.Min(chunkSize, data.Length - chunkStart);
                break;
            }
            // Chunks are padded to an even size, so a 17-byte chunk moves on 8+17+1 bytes.
            position = chunkStart + chunkSize + (chunkSize % 2);
        }
        if (dataOffset < 0)
            throw new InvalidOperationException(Localization.StringTable.GetString35() + Path.GetFileName(path) + Localization.StringTable.GetString39());
        if (bitsPerSample != 16)
            throw new InvalidOperationException(Localization.StringTable.GetString35() + Path.GetFileName(path) + Localization.StringTable.GetString40() + bitsPerSample + Localization.StringTable.GetString41());
        if (channels == 1)
            return (data[dataOffset..(dataOffset + dataLength)], sampleRate);

        // Only the first channel's two bytes of each frame are kept. For example, 4000 stereo
        // bytes make 1000 frames and 2000 mono bytes.
        int frames = dataLength / (channels * 2);
        byte[] mono = new byte[frames * 2];
        for (int frame = 0; frame < frames; frame++)
        {
            mono[frame * 2] = data[dataOffset + frame * channels * 2];
            mono[frame * 2 + 1] = data[dataOffset + frame * channels * 2 + 1];
        }
        return (mono, sampleRate);
    }

    /// <summary>
    /// The value is the argument right after the name. If the name is missing or is the last
    /// argument, the result is null.
    /// </summary>
    private static string? GetArg(string[] args, string name)
    {
        int index = Array.IndexOf(args, name);
        return (index < 0 || index + 1 >= args.Length) ? null : args[index + 1];
    }

    /// <summary>
    /// A missing or unparsable value falls back. Invariant culture makes parsing the same under
    /// every locale.
    /// </summary>
    private static int GetArg(string[] args, string name, int fallback)
    {
        return int.TryParse(GetArg(args, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : fallback;
    }

    private static double GetArg(string[] args, string name, double fallback)
    {
        return double.TryParse(GetArg(args, name), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : fallback;
    }

    private static string Format(long value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    private static string Format(int value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    private static string Format(double value)
    {
        return value.ToString(Localization.StringTable.GetString42(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Tabs and line breaks become spaces, so free text such as labels, transcripts and exception
    /// messages stays inside one log line.
    /// </summary>
    private static string Sanitize(string value)
    {
        return value.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
    }

    /// <summary>
    /// Exception type name and message, joined by the table separator and sanitized like any other
    /// free text.
    /// </summary>
    private static string Describe(Exception exception)
    {
        return Sanitize(exception.GetType().Name + Localization.StringTable.GetString43() + exception.Message);
    }
}
