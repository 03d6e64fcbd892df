using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using Host;
using Localization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using ZalriNor.App;

namespace Tests;

/// <summary>Сервер синтеза, как его запускает TrayHost; в каталоге ассетов есть только список дикторов.</summary>
public sealed class SpeechHostFixture : IAsyncLifetime
{
    /// <summary>
    /// TtsStreams = 1 sets the single slot that the queue test depends on.
    /// </summary>
    internal AppConfig Config { get; } = new() { Port = ServerFixture.FreePort(), TtsStreams = 1 };
    internal SpeechHost Host { get; private set; } = null!;
    /// <summary>
    /// Redirects are not followed, so the 301 answers can be seen.
    /// </summary>
    public HttpClient Http { get; } = new(new HttpClientHandler { AllowAutoRedirect = false });
    public string Url(string query) => $"http://127.0.0.1:{Config.Port}/{StringTable.GetString316()}{query}";

    public async Task InitializeAsync()
    {
        // Only the speaker list is written here. Without a voice model, synthesis answers 503.
        var models = Path.Combine(AppContext.BaseDirectory, StringTable.GetString189(), StringTable.GetString136());
        Directory.CreateDirectory(models);
        File.WriteAllText(Path.Combine(models, StringTable.GetString619()), $$"""
            { "{{StringTable.GetString620()}}": [ { "{{StringTable.GetString621()}}": "ru_baya", "{{StringTable.GetString622()}}": 0 },
                                                  { "{{StringTable.GetString621()}}": "ru_aidar", "{{StringTable.GetString622()}}": 1 } ] }
            """);
        // Voice is set before SpeechHost is constructed from this config.
        Config.Voice = "ru_baya";
        Host = new SpeechHost(Config);
        await Host.StartServerAsync(Config.Port, Config);
    }

    public async Task DisposeAsync()
    {
        await Host.StopServerAsync();
        Assert.False(Host.IsRunning());
    }
}

/// <summary>
/// Classes in one xUnit collection never run in parallel. These share ports, the native environment
/// and the config directory.
/// </summary>
[Collection("stt")]
public sealed class SpeechHostTests(SpeechHostFixture server) : IClassFixture<SpeechHostFixture>
{
    [Fact]
    public async Task Synthesis_without_the_voice_model_answers_engine_unavailable_and_bad_speed_bad_request()
    {
        Assert.True(server.Host.IsRunning());
        var text = $"?{StringTable.GetString107()}=привет&{StringTable.GetString110()}=";
        // With a recognised speed, the missing model gives 503, while the unknown speed "warp"
        // gives 400.
        var response = await server.Http.GetAsync(server.Url(text + StringTable.GetString192()));
        Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
        Assert.Equal(StringTable.GetString127(), await response.Content.ReadAsStringAsync());

        var badSpeed = await server.Http.GetAsync(server.Url(text + "warp"));
        Assert.Equal(HttpStatusCode.BadRequest, badSpeed.StatusCode);
        Assert.Equal(StringTable.GetString597(), await badSpeed.Content.ReadAsStringAsync());
    }

    [Fact]
    public Task Expired_trial_refuses_synthesis()
        => RefusedWithTrialRecord(DateTime.UtcNow.AddDays(-TrialLicense.TrialDays - 1).ToString("O"));

    [Fact]
    public Task Unreadable_trial_record_counts_as_expired_and_stays() => RefusedWithTrialRecord("garbage");

    /// <summary>With the trial record replaced by content, synthesis is refused and the record is left as it is.</summary>
    private async Task RefusedWithTrialRecord(string content)
    {
        var record = Path.Combine(AppConfig.ConfigDir, "trial");
        // The real trial must be running, and the record file must exist, or reading it throws.
        Assert.False(TrialLicense.IsExpired());
        var saved = File.ReadAllText(record);
        try
        {
            File.WriteAllText(record, content);
            Assert.True(TrialLicense.IsExpired());
            var response = await server.Http.GetAsync(server.Url($"?{StringTable.GetString107()}=привет"));
            Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
            Assert.Equal(StringTable.GetString27(), await response.Content.ReadAsStringAsync());
            // A refusal leaves the record as written.
            Assert.Equal(content, File.ReadAllText(record));
        }
        finally
        {
            // The record is restored in finally, so a failed assertion does not leave later tests
            // expired.
            File.WriteAllText(record, saved);
        }
        Assert.InRange(TrialLicense.GetDaysLeft(), 1, TrialLicense.TrialDays);
    }

    [Fact]
    public async Task Queue_past_slots_and_allowance_is_refused()
    {
        // One slot and two waiting places (TtsStreams = 1): the fourth job in flight is refused.
        var service = server.Host.GetSpeechService();
        // The test reads a private field by name, so renaming "_executionLock" breaks it. While
        // this lock is held by another thread, the one slot stays busy.
        var gate = typeof(SpeechService).GetField("_executionLock", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(service)!;
        using var held = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // A dedicated thread holds the lock, because a Monitor lock belongs to the thread that
        // took it and release.Wait blocks that thread.
        var holder = new Thread(() => { lock (gate) { held.Set(); release.Wait(); } });
        holder.Start();
        held.Wait();
        var job = new SpeechRequest("текст", null, null, 8000, true, false, false, false);
        // The refused job ends first, because the other three are blocked on the held lock.
        var jobs = Enumerable.Range(0, 4).Select(_ => Task.Run(() => service.SynthesizeAsync(job))).ToList();
        var refused = await Task.WhenAny(jobs);
        await Assert.ThrowsAsync<QueueFullException>(() => refused);
        release.Set();
        holder.Join();
        // Once the lock is released, the other three reach the engine and fail for lack of a
        // model.
        foreach (var other in jobs.Where(j => j != refused))
            await Assert.ThrowsAsync<EngineUnavailableException>(() => other);
    }

    [Fact]
    public async Task Health_voices_and_redirect_without_text()
    {
        var health = await server.Http.GetStringAsync($"http://127.0.0.1:{server.Config.Port}/{StringTable.GetString600()}");
        Assert.Equal($$"""{"status":"{{StringTable.GetString587()}}","name":"{{StringTable.GetString5()}}","version":"{{StringTable.GetString19()}}"}""", health);

        var voices = await server.Http.GetAsync(server.Url($"?{StringTable.GetString683()}"));
        // The list is given as "ru_baya", "ru_aidar" and comes back as sorted labels.
        Assert.Equal("""["Aidar","Baya"]""", await voices.Content.ReadAsStringAsync());
        Assert.Equal(StringTable.GetString610(), voices.Headers.CacheControl!.ToString());

        // Both GET and POST without text answer 301.
        Assert.Equal(HttpStatusCode.MovedPermanently, (await server.Http.GetAsync(server.Url(""))).StatusCode);
        Assert.Equal(HttpStatusCode.MovedPermanently, (await server.Http.PostAsync(server.Url(""), new StringContent("{}"))).StatusCode);
    }

    [Fact]
    public async Task Speech_service_resolves_voices_and_refuses_empty_text_and_unknown_speed()
    {
        var service = server.Host.GetSpeechService();
        Assert.Equal(["Aidar", "Baya"], service.GetVoiceNames());
        // Text made only of whitespace counts as empty.
        await Assert.ThrowsAsync<InvalidRequestException>(() => service.SynthesizeAsync(new SpeechRequest(" ", null, null, 8000, true, false, false, false)));
        await Assert.ThrowsAsync<EngineUnavailableException>(() => service.SynthesizeAsync(new SpeechRequest("текст", "2", null, 8000, true, false, false, false)));
        // Failed jobs leave no active count behind, and the limit equals TtsStreams.
        Assert.Equal(0, service.ActiveCount());
        Assert.Equal(1, service.MaxConcurrent());
    }
}

public sealed class HostRulesTests
{
    [Fact]
    public async Task Request_parser_reads_query_json_and_form_bodies()
    {
        var query = RequestParser.ParseQuery(new QueryCollection(new Dictionary<string, StringValues>
        {
            [StringTable.GetString107()] = "", [StringTable.GetString108()] = new(["один", "два"]),
            [StringTable.GetString111()] = "22050", [StringTable.GetString113()] = "maybe",
            [StringTable.GetString115()] = StringTable.GetString116().ToUpperInvariant(),
        }));
        // The last value of a repeated key wins ("два"), and the unsupported 22050 falls back to
        // 48000.
        Assert.Equal(("два", 48000, true, true, false, true), (query.GetText(), query.GetSampleRate(), query.IsWav(), query.IsStreaming(), query.Dither, query.Trim));

        var context = new DefaultHttpContext();
        context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes($$"""{ "{{StringTable.GetString108()}}": "текст", "{{StringTable.GetString109()}}": 3 }"""));
        var json = await RequestParser.ParseRequestAsync(context.Request);
        // The JSON number 3 is read as the string "3".
        Assert.Equal(("текст", "3"), (json.GetText(), json.Language));
        // With no text key, the text is null rather than empty.
        Assert.Null(RequestParser.ParseQuery(new QueryCollection()).GetText());

        // With no content type, the body is still read as URL-encoded pairs: "+" becomes a space
        // and %2B becomes "+".
        context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes($"{StringTable.GetString108()}=a+b%2B&{StringTable.GetString75()}={StringTable.GetString114()}"));
        var pairs = await RequestParser.ParseRequestAsync(context.Request);
        Assert.Equal(("a b+", true), (pairs.GetText(), pairs.Dither));

        var form = new DefaultHttpContext();
        form.Request.ContentType = "application/x-www-form-urlencoded";
        form.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes($"{StringTable.GetString108()}=x&{StringTable.GetString108()}=y&{StringTable.GetString111()}=abc"));
        var posted = await RequestParser.ParseRequestAsync(form.Request);
        // In a form body the last repeated value wins, and the unparsable rate "abc" falls back to
        // 48000.
        Assert.Equal(("y", 48000), (posted.GetText(), posted.GetSampleRate()));
    }

    [Fact]
    public void Audio_body_is_wav_or_raw_pcm()
    {
        byte[] pcm = [1, 2, 3, 4];
        Assert.Equal(pcm, MessageFormatter.EncodeAudio(pcm, 8000, false));
        var wav = MessageFormatter.EncodeAudio(pcm, 8000, true);
        // A 44-byte header plus 4 data bytes makes 48, with the data size 4 stored at offset 40.
        Assert.Equal(48, wav.Length);
        Assert.Equal(4, BitConverter.ToInt32(wav, 40));
        Assert.Equal(pcm, wav[44..]);
    }

    [Fact]
    public void Localizer_splits_prefixes_labels_and_orders_languages()
    {
        Assert.Equal("en", Localizer.GetLanguagePrefix("en_v2"));
        Assert.Equal(StringTable.GetString10(), Localizer.GetLanguagePrefix("_x"));
        Assert.True(Localizer.IsKnownVariant(StringTable.GetString12() + "_" + StringTable.GetString260()));
        Assert.False(Localizer.IsKnownVariant("xx_" + StringTable.GetString260()));
        Assert.Equal(StringTable.GetString270(), Localizer.FormatLabel(StringTable.GetString12() + "_" + StringTable.GetString269()));
        Assert.Equal("Voice" + StringTable.GetString73() + "12", Localizer.FormatLabel("en_voice12"));
        Assert.Equal(StringTable.GetString241(), Localizer.Translate(StringTable.GetString221()));
        // An unknown key is returned as it is.
        Assert.Equal("zz", Localizer.Translate("zz"));
        // One key is kept per prefix, so "zz_a" and "zz_e" give a single "zz".
        Assert.Equal([StringTable.GetString12(), StringTable.GetString221(), "aa", "zz"],
            Localizer.SortedKeys(["zz_a", StringTable.GetString221() + "_b", StringTable.GetString12() + "_c", "aa_d", "zz_e"]));
    }

    [Fact]
    public void LruCache_evicts_the_least_recently_used_and_keeps_first_data()
    {
        var cache = new LruCache(2);
        cache.Add("a", [1]);
        cache.Add("b", [2, 2]);
        // Reading "a" makes it recent, so adding "c" evicts "b".
        Assert.Equal([1], cache.Get("a"));
        cache.Add("c", [3, 3, 3]);
        Assert.Null(cache.Get("b"));
        // Adding an existing key keeps the first data.
        cache.Add("a", [9]);
        Assert.Equal([1], cache.Get("a"));
        // Two entries hold 1 + 3 = 4 bytes.
        Assert.Equal((2, 4L), (cache.GetCount(), cache.GetTotalBytes()));

        // A capacity of 0 stores nothing.
        var none = new LruCache(0);
        none.Add("a", [1]);
        Assert.Equal(0, none.GetCount());
    }
}

[Collection("stt")]
public sealed class RecognitionClientTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// setenv changes the native process environment, where native code reading it will see the
    /// value.
    /// </summary>
    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetNativeEnv(string name, string value, int overwrite);

    [Fact]
    public async Task Recognizer_streams_the_microphone_to_the_server_and_reports_partials()
    {
        // The winmm stand-in reads the "microphone" from this file (native environment).
        SetNativeEnv("WAVEIN_FILE", CoreTests.SpeechWav, 1);
        var partials = new List<string>();
        // Partials arrive from another thread, so the list is locked.
        var text = await SpeechRecognizer.RecognizeAsync(server.Host.Url, 4, t => { lock (partials) partials.Add(t); });
        Assert.StartsWith("речь ", text);
        Assert.NotEmpty(partials);
        // Each partial is the committed text plus the current hypothesis, never hypotheses run together.
        Assert.All(partials, p => Assert.True(p.Split("речь ").Length <= text.Split("речь ").Length, p));
        // A chunk handler that fails once fails the capture, though the chunks after it succeed.
        var handled = 0;
        // Only the first chunk handler throws.
        await Assert.ThrowsAsync<IOException>(() => WaveIn.CaptureWithFallbackAsync(1, _ => { },
            _ => Interlocked.Increment(ref handled) == 1 ? throw new IOException() : Task.CompletedTask));
    }

    [Fact]
    public async Task Load_generator_streams_parallel_sessions_and_writes_a_report()
    {
        // The audio comes from an HTTP source, as the load generator fetches it from the speech server.
        var pcm = CoreTests.SpeechPcm16();
        var port = ServerFixture.FreePort();
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        await using var source = builder.Build();
        // The fallback answers every path with the same PCM bytes.
        source.MapFallback(() => Results.Bytes(pcm));
        await source.StartAsync();

        var report = Path.Combine(Directory.CreateTempSubdirectory().FullName, "report.txt");
        var code = await Transcriber.RunAsync([
            StringTable.GetString48(), report, StringTable.GetString45(), server.Host.Url,
            StringTable.GetString46(), "2", StringTable.GetString47(), "3", StringTable.GetString53(), "16000",
            StringTable.GetString54(), $"http://127.0.0.1:{port}/tts"]);

        var lines = File.ReadAllText(report).Split(StringTable.GetString348());
        // The report lines serve as the failure message.
        Assert.True(code == 0, string.Join('\n', lines));
        Assert.True(2 == lines.Count(l => l.StartsWith(StringTable.GetString433()) && l.Contains("речь ")), string.Join('\n', lines));
        Assert.Contains(StringTable.GetString415() + "2", lines);
        // Running with no arguments exits with code 2.
        Assert.Equal(2, await Transcriber.RunAsync([]));
    }
}

[Collection("stt")]
public sealed class BenchmarkTests(SpeechHostFixture speech) : IClassFixture<SpeechHostFixture>
{
    [Fact]
    public async Task Load_generator_speech_mode_records_each_answer()
    {
        var report = Path.Combine(Directory.CreateTempSubdirectory().FullName, "report.txt");
        var code = await Transcriber.RunAsync([StringTable.GetString44(), StringTable.GetString353(), StringTable.GetString48(), report,
            StringTable.GetString45(), $"http://127.0.0.1:{speech.Config.Port}/tts", StringTable.GetString47(), "0.5", StringTable.GetString49(), "0.4"]);
        var lines = File.ReadAllText(report).Split(StringTable.GetString348());
        Assert.Equal(0, code);
        var answers = lines.Where(l => l.StartsWith(StringTable.GetString440() + "0")).ToList();
        // A request every 0.4 s for 0.5 s: at most two, the loop ends where the next wait would pass the deadline.
        Assert.InRange(answers.Count, 1, 2);
        // Each answer records a status of the form 40x or 50x, since synthesis has no model here.
        Assert.All(answers, l => Assert.Matches(StringTable.GetString428() + "[45]0[0-9]" + StringTable.GetString428(), l));
    }

    [Fact]
    public async Task Auto_tune_applies_limits_measures_both_servers_and_proposes_counts()
    {
        int ttsApplied = 0;
        var sttInstances = new List<int>();
        var statuses = new List<string>();
        QualeVo.Host.SttHost? stt = null;
        try
        {
            var result = await StreamBenchmark.RunAsync(speech.Config.Port,
                () => { ttsApplied++; return Task.FromResult<int?>(speech.Config.Port); },
                async instances =>
                {
                    // As the settings window does: recognition restarted with these copies and no stream limit.
                    sttInstances.Add(instances);
                    stt = new QualeVo.Host.SttHost(new QualeVo.Core.SttConfig { Port = ServerFixture.FreePort(), ModelPath = "models/stand-in-model.gguf",
                        ModelSha256 = "", ModelInstances = instances, MaxStreams = 0 });
                    await stt.StartAsync();
                    return stt.Url;
                },
                s => { lock (statuses) statuses.Add(s); }, default);

            Assert.Equal(1, ttsApplied);
            // The copy count tried is the processor count capped at 32.
            Assert.Equal([Math.Min(Environment.ProcessorCount, 32)], sttInstances);
            Assert.Equal(0, result.GetTtsStreams());   // synthesis is refused here: no limit is proposed
            Assert.InRange(result.GetSttStreams(), 1, 64);
            Assert.InRange(result.GetModelInstances(), 1, 32);
            Assert.Equal(result.GetSummary(), statuses[^1]);
            Assert.Contains("синтез при 1: ответ ", result.GetDetails());
        }
        finally
        {
            // The server started by the callback is stopped even when an assertion fails.
            if (stt != null) await stt.StopAsync();
        }
    }
}
