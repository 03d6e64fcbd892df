/*
 * Admits, throttles and runs speech synthesis requests, and finds the asset folder, voice list,
 * voice choice and speed presets they use. Configure sets a concurrency limit and a bounded
 * waiting queue. SynthesizeAsync and SpeakAsync each count a job as queued, wait on the shared
 * semaphore, and count it as active while it runs. Both counts are undone in finally blocks.
 * GetVoices caches the filtered, sorted voice list per configured language, and ResolveVoice maps
 * user input onto that list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ZalriNor.App;
using Localization;

namespace Host;

internal sealed partial class SpeechService
{
    public const int MaxSlots = 64;
    public const int MaxQueueLength = 128;

    /// <summary>
    /// Names are looked up case-insensitively, and ParseSpeed rejects any name not listed here.
    /// </summary>
    private static readonly Dictionary<string, float> SpeedPresets = new(StringComparer.OrdinalIgnoreCase)
    {
        [StringTable.GetString191()] = 0.85f,
        [StringTable.GetString192()] = 1f,
        [StringTable.GetString193()] = 1.25f,
        [StringTable.GetString194()] = 1.5f,
        [StringTable.GetString195()] = 1.75f
    };

    private static readonly Regex LeadingLanguageTagRegex =
        new(StringTable.GetString196(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Checks the asset folder next to the executable first, then the same-named folder beside each
    /// of up to six ancestor directories. A candidate counts only if it contains the marker
    /// subfolder. If none matches, the first candidate is returned even though it failed the check.
    /// </summary>
    public static string FindAssetRoot()
    {
        var c = Path.Combine(AppContext.BaseDirectory, StringTable.GetString189());
        if (Directory.Exists(Path.Combine(c, StringTable.GetString136())))
        {
            return c;
        }

        var current = new DirectoryInfo(AppContext.BaseDirectory);
        for (var i = 0; i < 6 && current?.Parent != null; i++)
        {
            var candidate = Path.Combine(current.Parent.FullName, StringTable.GetString189());
            if (Directory.Exists(Path.Combine(candidate, StringTable.GetString136())))
            {
                return candidate;
            }

            current = current.Parent;
        }

        return c;
    }

    /// <summary>
    /// Returns the first file that exists under the candidate root or the base-directory asset
    /// folder. When neither has it, the default path under the base directory is returned without
    /// checking that it exists.
    /// </summary>
    private static string Resolve(string candidate, string relative, string defaultValue)
    {
        foreach (var probe in new[] { candidate, Path.Combine(AppContext.BaseDirectory, StringTable.GetString189()) })
        {
            var path = Path.Combine(probe, relative);
            if (File.Exists(path))
            {
                return path;
            }
        }
        return Path.Combine(AppContext.BaseDirectory, defaultValue);
    }

    /// <summary>
    /// Same probing order and fallback as Resolve, but it tests for directories.
    /// </summary>
    private static string ResolveDirectory(string candidate, string relative, string defaultValue)
    {
        foreach (var probe in new[] { candidate, Path.Combine(AppContext.BaseDirectory, StringTable.GetString189()) })
        {
            var path = Path.Combine(probe, relative);
            if (Directory.Exists(path))
            {
                return path;
            }
        }
        return Path.Combine(AppContext.BaseDirectory, defaultValue);
    }

    private static string Truncate(string text)
    {
        // Longer texts keep their first 60 characters and get the suffix appended, so a
        // 75-character text becomes 60 characters plus the suffix.
        if (text.Length > 60)
        {
            return text.Substring(0, 60) + StringTable.GetString190();
        }
        return text;
    }

    private readonly AppConfig _config;
    /// <summary>
    /// Set by Configure. Null means jobs run without any concurrency limit.
    /// </summary>
    private SemaphoreSlim? _speechLimiter;
    private int _speechConcurrency;
    /// <summary>
    /// Always twice the concurrency, so 4 slots allow up to 8 waiting jobs.
    /// </summary>
    private int _speechMaxQueueLength;
    private int _activeSpeechJobs;
    /// <summary>
    /// Counts every admitted job, running ones included, so it bounds waiting plus active jobs
    /// together.
    /// </summary>
    private int _queuedSpeechJobs;
    private long _synthesisCount;
    private long _preprocessCount;
    private string[]? _currentTokenPreviewTokens;
    private IReadOnlyList<NamePair>? _availableVoices;
    private string _availableVoicesLanguage = "";
    /// <summary>
    /// Serializes Reset's teardown of model and engine state.
    /// </summary>
    private readonly object _executionLock = new();
    private readonly LruCache _cache;

    public IReadOnlyList<NamePair> GetVoices()
    {
        var language = _config.Language;
        // Rebuilt only when absent or when the configured language differs from the one the cache
        // was built for.
        if (_availableVoices == null || _availableVoicesLanguage != language)
        {
            var installed = GetInstalledVoices().Where(voice => !Localizer.IsKnownVariant(voice)).ToArray();
            var languageVoices = installed.Where(voice => Localizer.GetLanguagePrefix(voice) == language).ToArray();
            // If no installed voice matches the language, all non-variant voices are offered
            // instead of an empty list.
            if (languageVoices.Length == 0)
            {
                languageVoices = installed;
            }
            _availableVoices = languageVoices.Select(voice => new NamePair(voice, Localizer.FormatLabel(voice)))
                .OrderBy(option => option.GetSecondText(), StringComparer.CurrentCulture)
                .ToArray();
            _availableVoicesLanguage = language;
        }
        return _availableVoices;
    }

    public IReadOnlyList<string> GetVoiceNames()
        => GetVoices().Select(option => option.GetSecondText()).ToArray();

    public string AssetRoot() => FindAssetRoot();

    public (int, long, long, long) GetStats()
        => (_cache.GetCount(), _cache.GetTotalBytes(), Interlocked.Read(ref _synthesisCount), Interlocked.Read(ref _preprocessCount));

    public void LogStats()
    {
        // Stats are read before the cache is cleared, so the logged count and size describe what
        // was discarded.
        var (count, totalBytes, _, _) = GetStats();
        _cache.Clear();
        // Bytes are divided by 1024 twice, so 3,145,728 bytes becomes 3.0 before formatting.
        Logger.LogInfo($"{StringTable.GetString137()}{count}{StringTable.GetString138()}{(totalBytes / 1024d / 1024d).ToString(StringTable.GetString139())}{StringTable.GetString140()}");
    }

    public void Configure(int requestedConcurrency)
    {
        // Requests are clamped to 0..64. A value of 0 removes both the semaphore and the queue
        // check in SynthesizeAsync and SpeakAsync.
        var concurrency = Math.Clamp(requestedConcurrency, 0, MaxSlots);
        _speechConcurrency = concurrency;
        _speechMaxQueueLength = concurrency * 2;
        // The new semaphore replaces the old one. Jobs already waiting or running keep the
        // instance they captured and release that one.
        _speechLimiter = concurrency == 0
            ? null
            : new SemaphoreSlim(concurrency, concurrency);
        // Makes sure the thread pool can start enough threads for the slots without ramp-up delay.
        ThreadPoolConfig.RaiseMinThreads(concurrency);
        Logger.LogInfo(concurrency == 0
            ? StringTable.GetString143()
            : $"{StringTable.GetString141()}{concurrency}{StringTable.GetString142()}{_speechMaxQueueLength}");
    }

    public int ActiveCount() => Volatile.Read(ref _activeSpeechJobs);

    public int MaxConcurrent() => _speechConcurrency;

    public void Reset()
    {
        lock (_executionLock)
        {
            // With nothing loaded, there is nothing to dispose and no log line is written.
            if (_modelConfig == null && _engine == null)
            {
                return;
            }
            _speakerCache.Clear();
            _modelConfig = null;
            _modelLock?.Dispose();
            _modelLock = null;
            _engine?.Dispose();
            _engine = null;
            Logger.LogInfo(StringTable.GetString144());
        }
    }

    public async Task<SynthesisResult> SynthesizeAsync(SpeechRequest job)
    {
        if (TrialLicense.IsExpired())
        {
            throw new LicenseExpiredException();
        }

        // Each caller gets its own post-increment value. With 4 slots and a queue of 8, the 13th
        // simultaneous caller sees 13 > 12, undoes its increment and is rejected.
        var queueLength = Interlocked.Increment(ref _queuedSpeechJobs);
        if (_speechConcurrency > 0 && queueLength > _speechConcurrency + _speechMaxQueueLength)
        {
            Interlocked.Decrement(ref _queuedSpeechJobs);
            throw new QueueFullException();
        }

        try
        {
            // Copied to a local so the Release in finally targets the same semaphore that was
            // awaited, even if Configure swaps it meanwhile.
            var limiter = _speechLimiter;
            if (limiter != null)
            {
                await limiter.WaitAsync();
            }
            Interlocked.Increment(ref _activeSpeechJobs);
            try
            {
                return RunVocalize(job);
            }
            finally
            {
                // The active count and the slot are released whether synthesis returns or throws.
                Interlocked.Decrement(ref _activeSpeechJobs);
                limiter?.Release();
            }
        }
        finally
        {
            // The outer finally also runs if waiting on the semaphore throws, which keeps the
            // queue count balanced.
            Interlocked.Decrement(ref _queuedSpeechJobs);
        }
    }

    /// <summary>
    /// Uses the same admission and slot handling as SynthesizeAsync. The slot is held for the whole
    /// time StreamInternal drives the begin, data and progress callbacks.
    /// </summary>
    public async Task SpeakAsync(SpeechRequest job, Func<Task> begin, Func<byte[], Task> data, Func<byte[], Task> progress)
    {
        if (TrialLicense.IsExpired())
        {
            throw new LicenseExpiredException();
        }

        var queueLength = Interlocked.Increment(ref _queuedSpeechJobs);
        if (_speechConcurrency > 0 && queueLength > _speechConcurrency + _speechMaxQueueLength)
        {
            Interlocked.Decrement(ref _queuedSpeechJobs);
            throw new QueueFullException();
        }

        try
        {
            var limiter = _speechLimiter;
            if (limiter != null)
            {
                await limiter.WaitAsync();
            }
            Interlocked.Increment(ref _activeSpeechJobs);
            try
            {
                await StreamInternal(job, begin, data, progress);
            }
            finally
            {
                Interlocked.Decrement(ref _activeSpeechJobs);
                limiter?.Release();
            }
        }
        finally
        {
            Interlocked.Decrement(ref _queuedSpeechJobs);
        }
    }

    private static float? ParseSpeed(string value)
    {
        // Null or empty input yields no speed rather than an error.
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        if (SpeedPresets.TryGetValue(value, out var speed))
        {
            return speed;
        }

        // Any other value, including a numeric one, is rejected instead of parsed.
        throw new InvalidRateException(value);
    }

    private string ResolveVoice(string voice)
    {
        var voices = GetVoices();
        // The configured voice is used as fallback only if it is in the current list; otherwise
        // the first sorted entry is used.
        var fallback = voices.Any(option => option.GetFirstText() == _config.Voice)
            ? _config.Voice
            : voices[0].GetFirstText();
        var query = (voice ?? StringTable.GetString10()).Trim();
        if (query.Length == 0)
        {
            return fallback;
        }

        // Input made only of digits is a 1-based position in the sorted list. With 5 voices, "2"
        // picks the second, and "0" or "9" gets the fallback. Digit strings too long for a long
        // fail TryParse and fall through to name matching.
        if (query.All(char.IsDigit) && long.TryParse(query, out var index))
        {
            if (index < 1L || index > voices.Count)
            {
                return fallback;
            }
            return voices[(int)index - 1].GetFirstText();
        }

        // Display labels are tried first with culture-aware, case-insensitive comparison. Ids are
        // tried next with ordinal, case-insensitive comparison.
        var match = voices.FirstOrDefault(option => option.GetSecondText().Equals(query, StringComparison.CurrentCultureIgnoreCase))
            ?? voices.FirstOrDefault(option => option.GetFirstText().Equals(query, StringComparison.OrdinalIgnoreCase));
        if (match != null)
        {
            return match.GetFirstText();
        }

        // As a last resort, any installed non-variant id is accepted, even one filtered out of the
        // list because of its language.
        return GetInstalledVoices().FirstOrDefault(id => !Localizer.IsKnownVariant(id) && id.Equals(query, StringComparison.OrdinalIgnoreCase)) ?? fallback;
    }

    public void Prepare()
    {
        Initialize();
    }

    private bool IsCurrentVoice(NamePair voice) => voice.GetFirstText() == _config.Voice;

    private sealed partial record VoiceProfile
    {
        public string Id { get; set; }
        public string DisplayName { get; init; }
        public string Locale { get; set; }
        public float Speed { get; set; }
        public string Gender { get; set; }
    }
}
