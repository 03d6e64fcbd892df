using System.Text;
using QualeVo.Core;
using QualeVo.Core.Audio;
using QualeVo.Core.PostProcess;

namespace Tests;

public sealed class CoreTests
{
    internal static string SpeechWav => Path.Combine(AppContext.BaseDirectory, "data", "speech_ru.wav");

    /// <summary>Файл-«модель» для стенд-ина движка: подходит любой существующий файл.</summary>
    internal static string StubModel()
    {
        // The fixed name is shared across runs, and the file is written only when absent. Its
        // content must not change between runs, since a test hashes it.
        var path = Path.Combine(Path.GetTempPath(), "qualevo-stub-model.bin");
        if (!File.Exists(path)) File.WriteAllText(path, "stand-in model");
        return path;
    }

    internal static byte[] SpeechPcm16()
    {
        var (pcm, rate) = Wav.ReadMono(SpeechWav);
        // The chunk sizes below assume this 16 kHz file.
        Assert.Equal(16000, rate);
        var bytes = new byte[pcm.Length * 2];
        for (var i = 0; i < pcm.Length; i++)
            BitConverter.TryWriteBytes(bytes.AsSpan(i * 2), (short)Math.Clamp(pcm[i] * 32768f, short.MinValue, short.MaxValue));
        return bytes;
    }

    [Fact]
    public void Session_over_real_vad_and_engine_gives_partials_and_final()
    {
        var cfg = new SttConfig { PartialIntervalSec = 0.5 };
        using var pool = SttModelPool.Load(StubModel(), "", 1);
        using var vad = new SileroVad();
        var session = new SttSession(pool, vad, cfg);
        session.SetConfig(16000, partialResults: true);
        var events = new List<SttEvent>();
        var pcm = SpeechPcm16();
        // 6400 bytes are 3200 samples, or 0.2 s at 16 kHz. The last chunk is cut to what remains.
        for (var off = 0; off < pcm.Length; off += 6400)
            events.AddRange(session.Feed(pcm.AsSpan(off, Math.Min(6400, pcm.Length - off))));
        events.AddRange(session.Flush());

        Assert.Contains(events, e => e.Kind == SttEventKind.Partial);
        // Exactly one final comes out, and it comes only after Flush ends the utterance.
        var final = Assert.Single(events, e => e.Kind == SttEventKind.Final);
        Assert.True(final.EndOfUtterance);
        // Стенд-ин возвращает длительность окна: речь с preroll и хвостом тишины, но меньше всего файла.
        var sec = double.Parse(final.Text.Split(' ')[1], System.Globalization.CultureInfo.InvariantCulture);
        Assert.InRange(sec, 1.0, 3.9);
    }

    [Fact]
    public void Silence_gives_no_events_and_max_utterance_forces_final()
    {
        var cfg = new SttConfig { MaxUtteranceSec = 1.0, PartialIntervalSec = 100 };
        using var pool = SttModelPool.Load(StubModel(), "", 1);
        using var vad = new SileroVad();
        var session = new SttSession(pool, vad, cfg);
        session.SetConfig(16000, false);
        // 32000 zero bytes are one second of silence and must produce nothing, even on Flush.
        Assert.Empty(session.Feed(new byte[32000]));
        Assert.Empty(session.Flush());

        var events = new List<SttEvent>();
        var pcm = SpeechPcm16();
        // Chunks are 0.1 s long and there is no Flush. With MaxUtteranceSec = 1.0, the final can
        // only come from the length limit.
        for (var off = 0; off < pcm.Length; off += 3200)
            events.AddRange(session.Feed(pcm.AsSpan(off, Math.Min(3200, pcm.Length - off))));
        Assert.Contains(events, e => e.Kind == SttEventKind.Final && !e.EndOfUtterance);
    }

    [Fact]
    public void Model_load_refuses_wrong_sha_and_missing_file()
    {
        var model = StubModel();
        // A wrong 64-character digest is refused, with a message naming sha256.
        var ex = Assert.Throws<InvalidOperationException>(() => SttModel.Load(model, new string('0', 64)));
        Assert.Contains("sha256", ex.Message);
        // An upper-case digest is accepted, so the comparison ignores case.
        using var ok = SttModel.Load(model, SttModel.Sha256File(model).ToUpperInvariant());
        Assert.Equal(30000, ok.EffectiveMaxAudioMs);
        Assert.Throws<FileNotFoundException>(() => SttModel.Load(model + ".missing", ""));
    }

    [Theory]
    [InlineData("двадцать пять рублей", "25 рублей")]
    [InlineData("сто двадцать три тысячи", "123000")]
    [InlineData("минус пять", "-5")]
    [InlineData("три точка четырнадцать", "3.14")]
    [InlineData("Привет мир", "Привет мир")]
    [InlineData("(пять)", "(5)")]
    public void Numberator_turns_number_words_into_digits(string input, string expected)
        => Assert.Equal(expected, Numberator.Convert(input));

    [Fact]
    public void MatFilter_masks_roots_and_forms_only()
    {
        Assert.Equal("ну *** какой", MatFilter.Censor("ну блять какой"));
        Assert.Equal("Привет, мир!", MatFilter.Censor("Привет, мир!"));
        Assert.Equal("", MatFilter.Censor(""));
    }

    [Fact]
    public void Cer_ignores_case_and_punctuation()
    {
        Assert.Equal(0, Cer.Compute("Привет, мир!", "привет мир"));
        // One wrong character of three gives 1/3, compared to six decimals.
        Assert.Equal(1.0 / 3, Cer.Compute("abc", "abd"), 6);
        // An empty reference gives 1.
        Assert.Equal(1, Cer.Compute("", "x"));
    }

    [Fact]
    public void Wav_reads_mono_mixes_stereo_and_refuses_bad_header()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var stereo = Path.Combine(dir, "s.wav");
        // The stereo frames (16384, -16384) and (8192, 8192) mix to 0 and 8192 / 32768 = 0.25.
        File.WriteAllBytes(stereo, MakeWav(8000, 2, [16384, -16384, 8192, 8192]));
        var (pcm, rate) = Wav.ReadMono(stereo);
        Assert.Equal(8000, rate);
        Assert.Equal(new[] { 0f, 0.25f }, pcm);

        var bad = Path.Combine(dir, "bad.wav");
        File.WriteAllBytes(bad, Encoding.ASCII.GetBytes(new string('x', 64)));
        Assert.Throws<InvalidDataException>(() => Wav.ReadMono(bad));
    }

    internal static byte[] MakeWav(int rate, short channels, short[] samples)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // The RIFF size is 36 plus the data bytes, with 2 bytes per sample and channel.
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + samples.Length * 2); w.Write(Encoding.ASCII.GetBytes("WAVE"));
        w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)1); w.Write(channels);
        w.Write(rate); w.Write(rate * channels * 2); w.Write((short)(channels * 2)); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples.Length * 2);
        foreach (var s in samples) w.Write(s);
        w.Flush();
        return ms.ToArray();
    }

    [Fact]
    public void Resampler_keeps_length_ratio_and_tone()
    {
        var input = new float[48000];
        for (var i = 0; i < input.Length; i++) input[i] = MathF.Sin(2 * MathF.PI * 440 * i / 48000f);
        var output = Resampler.Resample(input, 48000, 16000);
        Assert.InRange(output.Length, 15990, 16010);
        // The first 100 samples are skipped to avoid the filter's start-up edge.
        var rms = Math.Sqrt(output.Skip(100).Take(15000).Average(v => v * v));
        // A full-scale sine has an RMS of 1/√2 ≈ 0.707, and the range allows some filter loss.
        Assert.InRange(rms, 0.65, 0.76);
        // Equal rates return the same array instance, not a copy.
        Assert.Same(input, Resampler.Resample(input, 16000, 16000));
        Assert.Throws<ArgumentOutOfRangeException>(() => Resampler.Resample(input, 0, 16000));
    }

    [Fact]
    public void SttConfig_writes_defaults_reads_null_and_ignores_unknown_fields()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(dir, "sub", "stt.json");
        // A missing file, and its missing "sub" directory, are created with the defaults.
        var fresh = SttConfig.Load(path, out var resolved);
        Assert.Equal(path, resolved);
        Assert.True(File.Exists(path));
        Assert.Equal(6001, fresh.Port);

        File.WriteAllText(path, "null");
        // A JSON literal null falls back to the defaults.
        Assert.Equal(2, SttConfig.Load(path, out _).ModelInstances);

        File.WriteAllText(path, """{ "Port": 7001, "Unknown": 1 }""");
        var cfg = SttConfig.Load(path, out _);
        Assert.Equal(7001, cfg.Port);
        // Fields absent from the file keep their defaults, and an unknown field causes no error.
        Assert.Equal(SttConfig.ModelSha, cfg.ModelSha256);
    }
}
