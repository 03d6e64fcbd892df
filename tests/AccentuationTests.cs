using System.Text;
using Accentuation;
using Localization;

namespace Tests;

public sealed class AccentuationTests
{
    private static string TempDir() => Directory.CreateTempSubdirectory().FullName;

    private static (string Symbols, string Speakers) WriteEncoderFiles(string dir, string ids)
    {
        var symbols = Path.Combine(dir, "symbols.json");
        var speakers = Path.Combine(dir, "speakers.json");
        File.WriteAllText(symbols, $$"""{ "{{StringTable.GetString0()}}": "_~#абв ^", "{{StringTable.GetString1()}}": {{{ids}}} }""");
        File.WriteAllText(speakers, $$"""{ "{{StringTable.GetString2()}}": "_", "{{StringTable.GetString3()}}": "~" }""");
        return (symbols, speakers);
    }

    [Fact]
    public void SymbolEncoder_filters_lowercases_and_wraps_in_start_and_end_ids()
    {
        // Uppercase "А" is lowered, "!" and "#" are dropped and the two spaces give a single id 6.
        // The result is wrapped in start id 0 and end id 1, so the count of 6 includes both.
        var (symbols, speakers) = WriteEncoderFiles(TempDir(), """ "_": 0, "~": 1, "а": 3, "б": 4, "в": 5, " ": 6 """);
        var encoder = SymbolEncoder.Load(symbols, speakers);
        var (ids, count) = encoder.Encode("Аб!  в#");
        Assert.Equal([0, 3, 4, 6, 5, 1], ids);
        Assert.Equal(6, count);
        // Text with no usable symbol still yields the start and end ids.
        Assert.Equal([0, 1], encoder.Encode("xyz").Item1);
        // '^' всегда допустим, но без идентификатора в файле - ошибка.
        Assert.Throws<ArgumentException>(() => encoder.Encode("а^б"));
    }

    [Fact]
    public void StressPredictor_refuses_a_bad_rate_and_missing_files()
    {
        var dir = TempDir();
        // 16000 is refused as a rate before any file is looked for. With 48000 the check reaches
        // the missing files.
        Assert.Throws<ArgumentOutOfRangeException>(() => new StressPredictor(dir, 16000));
        var ex = Assert.Throws<FileNotFoundException>(() => new StressPredictor(dir, 48000));
        // The missing file is reported by its full path inside the given directory.
        Assert.Equal(Path.Combine(dir, StringTable.GetString625()), ex.FileName);
    }

    [Fact]
    public void YoDictionary_registers_the_unstressed_form_once()
    {
        var path = Path.Combine(TempDir(), "yo.tsv");
        File.WriteAllLines(path, ["ле\u0301с\tле\u0301с", "ле\u0301с\u0301\tлес", "мир\tмир"]);
        // Three lines give four words. The two stressed keys share the unstressed form "лес",
        // which is added once, and "мир" is already unstressed.
        Assert.Equal(4, YoDictionary.Load(path).WordCount());
    }

    [Fact]
    public void RestorerData_reads_word_ids_variants_and_padding()
    {
        var dir = TempDir();
        // The padding entry with id 0 becomes PaddingId rather than an ordinary word id.
        File.WriteAllLines(Path.Combine(dir, StringTable.GetString31()), [$"{StringTable.GetString33()}\t0", "ежик\t7"]);
        File.WriteAllLines(Path.Combine(dir, StringTable.GetString32()), ["ежик\t1\t0"]);
        var data = RestorerData.LoadFromDirectory(dir);
        Assert.Equal(0, data.PaddingId);
        Assert.Equal(7, data.WordIds["ежик"]);
        // The two numeric columns of a variant line are read as one pair.
        Assert.Equal((1, 0), data.YoVariants["ежик"]);
    }

    [Theory]
    [InlineData("0", "ноль")]
    [InlineData("21", "двадцать один")]
    [InlineData("112", "сто двенадцать")]
    [InlineData("2001", "две тысячи один")]
    [InlineData("11000", "одиннадцать тысяч")]
    [InlineData("1000000", "один миллион")]
    [InlineData("-5", "минус пять")]
    [InlineData("12a", "12a")]
    public void NumberWords_spells_numbers_in_russian(string digits, string expected)
        => Assert.Equal(expected, NumberWords.SpellNumberText(digits));

    [Fact]
    public void StressMarkup_removes_marks_and_reports_positions()
    {
        // Each position is the index in the cleaned text of the letter before a mark: "о" at 3 and
        // "а" at 5.
        var (text, positions) = StressMarkup.RemoveStress("доро\u0301га\u0301");
        Assert.Equal("дорога", text);
        Assert.Equal([3, 5], positions);
        // A leading mark with no letter before it is dropped and reports no position.
        Assert.Equal("а", StressMarkup.RemoveStress("\u0301а").Item1);
    }

    [Fact]
    public void TextCleaner_collapses_whitespace_and_controls()
        => Assert.Equal("раз два три", TextCleaner.Clean("  раз\t\tдва\u0007\n три  "));

    [Fact]
    public void Transliterator_applies_rules_then_the_char_map()
    {
        Assert.Equal("абв xyz", Transliterator.Transliterate("абв xyz"));
        Assert.NotEqual(StringTable.GetString517(), Transliterator.Transliterate(StringTable.GetString517()));
    }

    [Fact]
    public void WavWriter_writes_header_fields_and_clamps_pcm16()
    {
        var header = WavWriter.WriteWavHeader(24000, 1000);
        Assert.Equal(44, header.Length);
        Assert.Equal("RIFF", Encoding.ASCII.GetString(header, 0, 4));
        // The RIFF size is 36 plus the data length: 36 + 1000 = 1036.
        Assert.Equal(1036, BitConverter.ToInt32(header, 4));
        Assert.Equal(24000, BitConverter.ToInt32(header, 24));
        // Byte rate for mono 16-bit audio: 24000 × 2 = 48000.
        Assert.Equal(48000, BitConverter.ToInt32(header, 28));
        Assert.Equal(1000, BitConverter.ToInt32(header, 40));
        // With no length given, the data size field is written as -1.
        Assert.Equal(-1, BitConverter.ToInt32(WavWriter.CreateHeader(8000), 40));

        // 2 and -2 clamp to the short range, and 0.5 × 32768 = 16384.
        var pcm = WavWriter.ToPcm16([2f, -2f, 0.5f]);
        Assert.Equal(new short[] { 32767, -32768, 16384 }, Enumerable.Range(0, 3).Select(i => BitConverter.ToInt16(pcm, i * 2)));
    }

    [Fact]
    public void SilenceDetector_excludes_trailing_quiet_only()
    {
        var samples = new float[16000];
        for (var i = 4000; i < 8000; i++) samples[i] = 0.5f;
        // Only the quiet after sample 8000 is excluded. The leading quiet counts, so the ratio is
        // 4000 loud of 8000 samples.
        Assert.Equal(0.5f, SilenceDetector.ActiveRatio(samples, 16000));
        // 1600 silent samples (0.1 s) give 0.
        Assert.Equal(0f, SilenceDetector.ActiveRatio(new float[1600], 16000));
        // Ten samples give 1 even though all of them are silent.
        Assert.Equal(1f, SilenceDetector.ActiveRatio(new float[10], 16000));
    }

    [Fact]
    public void Resampler_truncates_length_and_keeps_a_constant()
    {
        var output = Accentuation.Resampler.Resample(Enumerable.Repeat(0.5f, 1000).ToArray(), 48000, 16000);
        // 1000 × 16000 / 48000 = 333.3, which is truncated to 333.
        Assert.Equal(333, output.Length);
        // Twenty samples at each end are skipped, where the filter edges move away from the
        // constant.
        Assert.All(output[20..^20], v => Assert.InRange(v, 0.49f, 0.51f));
    }
}
