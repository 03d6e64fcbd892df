using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Accentuation;
using ZalriNor.App;
using Localization;

namespace Host;

/// <summary>Синтезированная речь: PCM 16-бит моно и её частота.</summary>
internal sealed record SynthesisResult(byte[] Samples, int SampleRate)
{
    public byte[] GetSamples() => Samples;
    public int GetSampleRate() => SampleRate;
}

/// <summary>
/// Голосовой движок и подготовка текста: модель (StressPredictor через IDataSource) из каталога
/// ассетов, нормализация, ё, транслитерация, передискретизация к частоте запроса, кэш результатов.
/// </summary>
internal sealed partial class SpeechService
{
    /// <summary>Частота, на которой работает модель; к частоте запроса приводится Resampler'ом.</summary>
    private const int ModelSampleRate = 48000;

    private static readonly Regex SentenceBoundary = new(@"(?<=[.!?…])\s+", RegexOptions.Compiled);

    private IDataSource? _engine;
    private VoiceProfile? _modelConfig;
    private SemaphoreSlim? _modelLock;
    private readonly Dictionary<string, ILabeled> _speakerCache = new(StringComparer.Ordinal);
    private RussianTextNormalizer? _normalizer;
    private YoDictionary? _yoDictionary;

    public SpeechService(AppConfig config)
    {
        _config = config;
        _cache = new LruCache(256);
    }

    private static string ModelDirectory()
        => ResolveDirectory(FindAssetRoot(), StringTable.GetString136(), StringTable.GetString136());

    /// <summary>Установленные голоса: имена дикторов модели; нет модели - пусто.</summary>
    internal IReadOnlyList<string> GetInstalledVoices()
    {
        try
        {
            return StressPredictor.ReadSymbols(ModelDirectory());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or KeyNotFoundException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Загружает модель и шаги подготовки текста. Ошибка загрузки пишется в журнал и оставляет
    /// движок пустым: сервер продолжает отвечать, синтез отказывает с 503.
    /// </summary>
    private void Initialize()
    {
        lock (_executionLock)
        {
            if (_engine != null)
            {
                return;
            }
            var root = FindAssetRoot();
            var directory = ResolveDirectory(root, StringTable.GetString136(), StringTable.GetString136());
            try
            {
                _normalizer ??= new RussianTextNormalizer(new PhraseDictionary(ReadPairs(Resolve(root, "phrases.tsv", "phrases.tsv"))));
                var yoPath = Resolve(root, "yo.tsv", "yo.tsv");
                if (_yoDictionary == null && File.Exists(yoPath))
                {
                    _yoDictionary = YoDictionary.Load(yoPath);
                }
                _engine = new StressPredictor(directory, ModelSampleRate, _config.Voice);
                _modelConfig = new VoiceProfile { Id = _config.Voice, DisplayName = Localizer.FormatLabel(_config.Voice), Locale = _config.Language, Speed = 1f, ModelDirectory = directory };
                _modelLock = new SemaphoreSlim(1, 1);
                Logger.LogInfo($"Голосовая модель загружена: {directory}, {((StressPredictor)_engine).LoadMilliseconds} мс");
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"Голосовая модель не загружена ({directory}): {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    private static IEnumerable<KeyValuePair<string, string>> ReadPairs(string path)
    {
        if (!File.Exists(path))
        {
            return [];
        }
        return FileLoader.ReadLines(path).Select(line => line.Split('\t', 2)).Where(pair => pair.Length == 2)
            .Select(pair => KeyValuePair.Create(pair[0], pair[1]));
    }

    /// <summary>Проверки до начала ответа: текст и скорость запроса, затем загруженный движок.</summary>
    private (IDataSource Engine, float Speed) Admit(SpeechRequest job)
    {
        if (string.IsNullOrWhiteSpace(job.GetText()))
        {
            throw new InvalidRequestException();
        }
        var speed = ParseSpeed(job.Format) ?? 1f;
        Initialize();
        return (_engine ?? throw new EngineUnavailableException(ModelDirectory()), speed);
    }

    /// <summary>
    /// Синтез всего текста запроса. Language запроса - голос (номер, название или id), Format -
    /// скорость (пресет); Trim срезает хвостовую тишину.
    /// </summary>
    private SynthesisResult RunVocalize(SpeechRequest job)
    {
        var (engine, speed) = Admit(job);
        var voice = ResolveVoice(job.Language);
        var rate = job.GetSampleRate();
        var text = LeadingLanguageTagRegex.Replace(job.GetText().Trim(), string.Empty);
        var key = $"{voice}|{speed}|{rate}|{job.Trim}|{text}";
        var cached = _cache.Get(key);
        if (cached != null)
        {
            return new SynthesisResult(cached, rate);
        }

        var prepared = PrepareText(text);
        ILabeled speaker;
        lock (_speakerCache)
        {
            if (!_speakerCache.TryGetValue(voice, out speaker!))
            {
                _speakerCache[voice] = speaker = engine.Lookup(voice);
            }
        }
        float[] samples;
        var modelLock = _modelLock!;
        modelLock.Wait();
        try
        {
            samples = engine.Compute(prepared, speaker, speed);
        }
        finally
        {
            modelLock.Release();
        }
        Interlocked.Increment(ref _synthesisCount);
        if (job.Trim)
        {
            samples = samples[..(int)(samples.Length * SilenceDetector.ActiveRatio(samples, ModelSampleRate))];
        }
        var pcm = WavWriter.ToPcm16(Accentuation.Resampler.Resample(samples, ModelSampleRate, rate));
        _cache.Add(key, pcm);
        Logger.LogInfo($"Синтез: {voice}, {rate} Гц, {pcm.Length / 2 * 1000L / rate} мс: {Truncate(text)}");
        return new SynthesisResult(pcm, rate);
    }

    /// <summary>Нормализация (числа, сокращения, латиница), ё, раскладка.</summary>
    private string PrepareText(string text)
    {
        Interlocked.Increment(ref _preprocessCount);
        text = _normalizer!.NormalizeText(text);
        if (_yoDictionary != null)
        {
            text = _yoDictionary.RestoreText(text).Item1;
        }
        return Transliterator.Transliterate(text);
    }

    /// <summary>
    /// Одно предложение - один ответ с длиной (progress); несколько - потоком: заголовки (begin),
    /// для WAV - заголовок потока без длины, затем PCM каждого предложения по готовности (data).
    /// </summary>
    private async Task StreamInternal(SpeechRequest job, Func<Task> begin, Func<byte[], Task> data, Func<byte[], Task> progress)
    {
        Admit(job);
        var sentences = SentenceBoundary.Split(job.GetText().Trim()).Where(s => s.Length > 0).ToArray();
        if (sentences.Length <= 1)
        {
            await progress(RunVocalize(job).GetSamples());
            return;
        }
        // The first sentence is synthesized before the headers go out, so its errors still get a
        // status code.
        var first = RunVocalize(job with { Text = sentences[0] });
        await begin();
        if (job.IsWav())
        {
            await data(WavWriter.CreateHeader(job.GetSampleRate()));
        }
        await data(first.GetSamples());
        foreach (var sentence in sentences.Skip(1))
        {
            await data(RunVocalize(job with { Text = sentence }).GetSamples());
        }
    }

    private sealed partial record VoiceProfile
    {
        public string ModelDirectory { get; init; }
    }
}
