/*
 * Turns text into a flat float array by running a TorchScript model that is loaded through
 * reflection on TorchSharp. StressPredictor reads speaker names and ids from a JSON file and
 * checks that the model, speaker and symbol files exist. It then builds a SymbolEncoder, sets
 * TorchSharp to one thread, loads a ScriptModule and, when the default speaker is known, runs
 * warmup passes. Each Compute call filters and normalizes the text and maps it to ids framed by
 * start and end symbols. It passes those ids to the module's forward method together with speaker,
 * rate, per-position scale and mask tensors. Lookup returns WordEntry objects, the only label type
 * Compute accepts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using TorchSharp;
using static TorchSharp.torch;

namespace Accentuation;

/// <summary>
/// Pairs a speaker name with the numeric id that Compute passes to the model as the speaker tensor.
/// </summary>
public sealed class WordEntry : ILabeled
{
    private string word;
    private int index;

    public WordEntry(string word, int index)
    {
        this.word = word;
        this.index = index;
    }

    public string Label => word;

    public int Index => index;
}

public sealed class StressPredictor : IDataSource, IDisposable
{
    /// <summary>
    /// Guards threadsConfigured so the TorchSharp thread count is set at most once per process, by
    /// whichever instance is constructed first.
    /// </summary>
    private static readonly object ThreadLock = new object();
    /// <summary>
    /// Static, so the three warmup strings are fetched once and shared by all instances.
    /// </summary>
    private static readonly string[] WarmupTexts = new string[3]
    {
        Localization.StringTable.GetString632(),
        Localization.StringTable.GetString633(),
        Localization.StringTable.GetString634()
    };
    private static bool threadsConfigured;

    private readonly ScriptModule module;

    private readonly SymbolEncoder encoder;

    private readonly Dictionary<string, int> speakerIds;

    private readonly string[] symbols;

    private readonly int sampleRate;

    /// <summary>
    /// Covers only reading the model bytes and constructing the ScriptModule, not JSON parsing or
    /// encoder setup.
    /// </summary>
    private readonly long loadMilliseconds;

    /// <summary>
    /// Stays zero when the constructor's speaker is not in the speakers file, because warmup is
    /// skipped then.
    /// </summary>
    private readonly long warmupMilliseconds;

    public int SampleRate => sampleRate;

    /// <summary>
    /// Holds speaker names from ReadSymbols, sorted ordinally, not encoder symbols.
    /// </summary>
    public IReadOnlyList<string> AvailableVoices => symbols;

    public long LoadMilliseconds => loadMilliseconds;

    /// <summary>
    /// Despite its name, returns speaker names: the keys of the speakers map, sorted ordinally so
    /// the order doesn't depend on file order or culture.
    /// </summary>
    public static string[] ReadSymbols(string directory)
    {
        return ReadSpeakerIds(Path.Combine(directory, Localization.StringTable.GetString619())).Keys
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Each array element adds name to id, and a repeated name keeps the last id because the
    /// indexer overwrites. A missing property makes GetProperty throw.
    /// </summary>
    private static Dictionary<string, int> ReadSpeakerIds(string path)
    {
        using JsonDocument document = JsonDocument.Parse(FileLoader.ReadAllText(path));
        Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (JsonElement element in document.RootElement.GetProperty(Localization.StringTable.GetString620()).EnumerateArray())
        {
            result[element.GetProperty(Localization.StringTable.GetString621()).GetString()] = element.GetProperty(Localization.StringTable.GetString622()).GetInt32();
        }

        return result;
    }

    public StressPredictor(string directory, int rate = 8000, string speaker = "ru_zinaida")
    {
        speakerIds = new Dictionary<string, int>(StringComparer.Ordinal);
        // Only these three rates are accepted, and the chosen rate goes to the model as a tensor
        // on every Compute call.
        if (rate != 8000 && rate != 24000 && rate != 48000)
        {
            throw new ArgumentOutOfRangeException(Localization.StringTable.GetString623(), Localization.StringTable.GetString624());
        }

        sampleRate = rate;
        string modelPath = Path.Combine(directory, Localization.StringTable.GetString625());
        string speakersPath = Path.Combine(directory, Localization.StringTable.GetString619());
        string symbolsPath = Path.Combine(directory, Localization.StringTable.GetString626());
        // All three paths are checked before any parsing, so a missing file fails with its own
        // path before the model loads.
        foreach (string path in new[] { modelPath, speakersPath, symbolsPath })
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException(Localization.StringTable.GetString627() + path + Localization.StringTable.GetString628(), path);
            }
        }

        using (JsonDocument jsonDocument = JsonDocument.Parse(FileLoader.ReadAllText(speakersPath)))
        {
            foreach (JsonElement item in jsonDocument.RootElement.GetProperty(Localization.StringTable.GetString620()).EnumerateArray())
            {
                speakerIds[item.GetProperty(Localization.StringTable.GetString621()).GetString()] = item.GetProperty(Localization.StringTable.GetString622()).GetInt32();
            }
        }

        symbols = ReadSymbols(directory);
        encoder = SymbolEncoder.Load(symbolsPath, speakersPath);
        // Runs before the model loads. Only the first call in the process takes effect, so later
        // instances keep the first thread count.
        ConfigureThreads(1);
        Stopwatch stopwatch = Stopwatch.StartNew();
        module = new ScriptModule(FileLoader.ReadAllBytes(modelPath));
        loadMilliseconds = stopwatch.ElapsedMilliseconds;
        // An unknown default speaker is not an error and only skips warmup. Each warmup text is
        // run through Compute with scale 1, and the total time is kept separately from the load
        // time.
        if (speakerIds.TryGetValue(speaker, out var value))
        {
            WordEntry entry = new WordEntry(speaker, value);
            Stopwatch warmupStopwatch = Stopwatch.StartNew();
            foreach (string warmupText in WarmupTexts)
            {
                Compute(warmupText, entry, 1f);
            }

            warmupMilliseconds = warmupStopwatch.ElapsedMilliseconds;
        }
    }

    public long WarmupMilliseconds => warmupMilliseconds;

    /// <summary>
    /// Matching is ordinal and case-sensitive, and an unknown name throws ArgumentException.
    /// </summary>
    public ILabeled Lookup(string name)
    {
        if (!speakerIds.TryGetValue(name, out var value))
        {
            throw new ArgumentException(Localization.StringTable.GetString629() + name + Localization.StringTable.GetString628());
        }

        return new WordEntry(name, value);
    }

    /// <summary>
    /// Returns the id array including the start and end ids; its length is text length plus two.
    /// </summary>
    public long[] Encode(string text)
    {
        return encoder.Encode(text).Item1;
    }

    public float[] Compute(string text, ILabeled label, float scale)
    {
        // The speaker id is read from WordEntry.Index, so any other ILabeled is rejected.
        if (!(label is WordEntry entry))
        {
            throw new ArgumentException(Localization.StringTable.GetString630(), Localization.StringTable.GetString631());
        }

        // For a two-character filtered text, length is 4. That gives input ids of shape [1,4],
        // speaker [1], rate [1], a scale tensor of shape [1,4] filled with scale, and a mask of
        // shape [1,4] filled with ones.
        var (ids, length) = encoder.Encode(text);
        using Tensor inputIds = torch.tensor(ids).reshape(1L, length);
        using Tensor speakerTensor = torch.tensor(new long[1] { entry.Index });
        using Tensor rateTensor = torch.tensor(new long[1] { SampleRate });
        using Tensor scaleTensor = torch.tensor(Enumerable.Repeat(scale, length).ToArray()).reshape(1L, length);
        using Tensor maskTensor = torch.ones(1L, length);
        using Tensor tensor = module.Forward(inputIds, speakerTensor, rateTensor, scaleTensor, maskTensor);
        // Copies the output into a flat array and drops its shape; the using declarations dispose
        // every tensor after the copy.
        return tensor.data<float>().ToArray();
    }

    public void Dispose()
    {
        module.Dispose();
    }

    private static void ConfigureThreads(int count)
    {
        lock (ThreadLock)
        {
            if (!threadsConfigured)
            {
                torch.set_num_threads(count);
                threadsConfigured = true;
            }
        }
    }
}

/// <summary>
/// Filters and normalizes text, then maps each remaining character to a model id between a start id
/// and an end id read from the speakers file.
/// </summary>
public sealed class SymbolEncoder
{
    private readonly HashSet<char> allowedSymbols;

    private readonly Dictionary<char, int> symbolIds;

    private readonly char startSymbol;

    private readonly char endSymbol;

    private SymbolEncoder(HashSet<char> allowed, Dictionary<char, int> ids, char start, char end)
    {
        allowedSymbols = allowed;
        symbolIds = ids;
        startSymbol = start;
        endSymbol = end;
    }

    public static SymbolEncoder Load(string symbolsPath, string speakersPath)
    {
        using JsonDocument symbolsDocument = JsonDocument.Parse(FileLoader.ReadAllText(symbolsPath));
        JsonElement symbolList = symbolsDocument.RootElement.GetProperty(Localization.StringTable.GetString0());
        // Symbols may be one string or an array of strings, and for an array the first character
        // of each is taken. The first three are left out of the allowed set, so Filter removes
        // them, while '^' and '/' are always allowed.
        HashSet<char> allowed = new HashSet<char>(((symbolList.ValueKind == JsonValueKind.String) ? symbolList.GetString().ToCharArray() : symbolList.EnumerateArray().Select((JsonElement element) => element.GetString()[0]).ToArray()).Skip(3));
        allowed.Add('^');
        allowed.Add('/');
        Dictionary<char, int> ids = new Dictionary<char, int>();
        JsonElement idMap = symbolsDocument.RootElement.GetProperty(Localization.StringTable.GetString1());
        // Only the first character of each key is used, so a later key with the same first
        // character overwrites the earlier id.
        foreach (JsonProperty item in idMap.EnumerateObject())
        {
            ids[item.Name[0]] = item.Value.GetInt32();
        }

        using (JsonDocument speakersDocument = JsonDocument.Parse(FileLoader.ReadAllText(speakersPath)))
        {
            JsonElement rootElement = speakersDocument.RootElement;
            // Start and end symbols are the first characters of two values in the speakers file,
            // not the symbols file.
            return new SymbolEncoder(allowed, ids, rootElement.GetProperty(Localization.StringTable.GetString2()).GetString()[0], rootElement.GetProperty(Localization.StringTable.GetString3()).GetString()[0]);
        }
    }

    public (long[], int) Encode(string input)
    {
        // Filter runs first, so Normalize sees only lowercased, allowed characters.
        string text = Normalize(Filter(input));
        long[] ids = new long[text.Length + 2];
        // Throws KeyNotFoundException if the id map lacks the start symbol; the same holds for the
        // end symbol below.
        ids[0] = symbolIds[startSymbol];
        for (int i = 0; i < text.Length; i++)
        {
            // A character that passes Filter can still lack an id, and that raises
            // ArgumentException naming the character.
            if (!symbolIds.TryGetValue(text[i], out var value))
            {
                throw new ArgumentException(Localization.StringTable.GetString4() + text[i] + Localization.StringTable.GetString5());
            }

            ids[i + 1] = value;
        }

        ids[^1] = symbolIds[endSymbol];
        // For "ab" this yields [start, a, b, end] and length 4.
        return (ids, ids.Length);
    }

    private string Filter(string input)
    {
        StringBuilder stringBuilder = new StringBuilder(input.Length);
        string text = input.ToLowerInvariant();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // Folds the non-breaking hyphen to '-' and the em dash to the en dash before the
            // allowed check, so they are kept whenever their replacements are allowed.
            char folded = ((c != '‑') ? ((c != '—') ? c : '–') : '-');
            if (allowedSymbols.Contains(folded))
            {
                stringBuilder.Append(folded);
            }
        }

        return stringBuilder.ToString();
    }

    private static string Normalize(string text)
    {
        // After a replacement, splitting on spaces with RemoveEmptyEntries and rejoining turns
        // runs of spaces into one and drops leading and trailing spaces.
        text = string.Join(' ', text.Replace(Localization.StringTable.GetString6(), Localization.StringTable.GetString7()).Split(' ', StringSplitOptions.RemoveEmptyEntries));
        text = text.Replace(Localization.StringTable.GetString8(), Localization.StringTable.GetString6());
        // Repeats because a single Replace pass can leave or create new matches. The loop stops
        // once none remain.
        while (text.Contains(Localization.StringTable.GetString9()))
        {
            text = text.Replace(Localization.StringTable.GetString9(), Localization.StringTable.GetString6());
        }

        // Drops a trailing '^' together with any whitespace before it.
        if (text.EndsWith('^'))
        {
            text = text[..^1].TrimEnd();
        }

        return text;
    }
}

/// <summary>
/// Holds a script object loaded by a reflected TorchSharp method and calls its forward method by
/// reflection.
/// </summary>
public sealed class ScriptModule : IDisposable
{
    /// <summary>
    /// Resolved once when the type initializes. A missing type makes that initializer throw, which
    /// shows up as TypeInitializationException on first use.
    /// </summary>
    private static readonly Type ScriptType = typeof(torch).Assembly.GetType(Localization.StringTable.GetString19()) ?? throw new NotSupportedException(Localization.StringTable.GetString20());

    /// <summary>
    /// Also resolved once. It is passed as the second argument to the loader.
    /// </summary>
    private static readonly object LoadArgument = ResolveLoadArgument();

    private readonly object script;

    private readonly System.Reflection.MethodInfo forwardMethod;

    public ScriptModule(byte[] data)
    {
        // Takes the first static, non-generic method with the expected name whose parameters are
        // byte[] plus a second type matched by name only.
        System.Reflection.MethodInfo loader = ScriptType.GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).FirstOrDefault(delegate (System.Reflection.MethodInfo method)
        {
            if (method.Name != Localization.StringTable.GetString635() || method.IsGenericMethod)
            {
                return false;
            }

            System.Reflection.ParameterInfo[] parameters = method.GetParameters();
            return parameters != null && parameters.Length == 2 && parameters[0].ParameterType == typeof(byte[]) && parameters[1].ParameterType.Name == Localization.StringTable.GetString636();
        }) ?? throw new NotSupportedException(Localization.StringTable.GetString10());
        // A null result from the loader is treated as failure.
        script = loader.Invoke(null, new object[2] { data, LoadArgument }) ?? throw new InvalidOperationException(Localization.StringTable.GetString11());
        forwardMethod = script.GetType().GetMethod(Localization.StringTable.GetString12(), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic) ?? throw new NotSupportedException(Localization.StringTable.GetString13());
    }

    public Tensor Forward(params object[] args)
    {
        // args is wrapped in a one-element array because the target method takes all inputs as a
        // single array parameter.
        object obj = forwardMethod.Invoke(script, new object[1] { args });
        if (obj is Tensor result)
        {
            return result;
        }

        // For a tuple result, only the first element is returned, and it must be a Tensor.
        if (obj is ITuple tuple && tuple.Length > 0 && tuple[0] is Tensor result2)
        {
            return result2;
        }

        throw new InvalidOperationException(Localization.StringTable.GetString14() + (obj?.GetType().Name ?? Localization.StringTable.GetString15()) + Localization.StringTable.GetString16());
    }

    /// <summary>
    /// The script is disposed only if it implements IDisposable.
    /// </summary>
    public void Dispose()
    {
        (script as IDisposable)?.Dispose();
    }

    /// <summary>
    /// Tries a static property first, then a static field with the same name on torch. It throws
    /// NotSupportedException when neither yields a value.
    /// </summary>
    private static object ResolveLoadArgument()
    {
        Type torchType = typeof(torch);
        object obj = torchType.GetProperty(Localization.StringTable.GetString17(), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(null);
        if (obj == null)
        {
            obj = torchType.GetField(Localization.StringTable.GetString17(), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(null);
            if (obj == null)
            {
                throw new NotSupportedException(Localization.StringTable.GetString18());
            }
        }

        return obj;
    }
}
