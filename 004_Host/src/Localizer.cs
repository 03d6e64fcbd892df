/*
 * Turns model identifiers of the form prefix_variant into language keys and display labels.
 * GetLanguagePrefix splits off the prefix, and the other public methods build on it. FormatLabel
 * and IsKnownVariant give special treatment to the language keyed by StringTable.GetString12, and
 * SortedKeys orders the distinct prefixes of installed models. All lookups use static tables
 * filled from StringTable with ordinal comparison.
 */
using Localization;

namespace Host;

internal static class Localizer
{
    public const string BaseLanguageCode = "ru";
    /// <summary>
    /// Follows the prefix_variant shape: GetLanguagePrefix gives "ru" for it, and the variant part
    /// is "zinaida".
    /// </summary>
    public const string AlternateLanguageCode = "ru_zinaida";

    /// <summary>
    /// Returns the text before the first underscore, so "ru_zinaida" gives "ru"; an id with no
    /// underscore, or one starting with it, gets StringTable.GetString10 instead.
    /// </summary>
    public static string GetLanguagePrefix(string modelId)
    {
        int idx = modelId.IndexOf('_');
        return idx > 0 ? modelId.Substring(0, idx) : StringTable.GetString10();
    }

    public static bool IsKnownVariant(string modelId)
    {
        string language = GetLanguagePrefix(modelId);
        // The variant is everything after the prefix and its underscore, so for "ru_zinaida" the
        // slice starts at index 3.
        return language == StringTable.GetString12() && KnownVariants.Contains(modelId[(language.Length + 1)..]);
    }

    /// <summary>
    /// Unknown keys pass through unchanged, so the caller always gets some label.
    /// </summary>
    public static string Translate(string externalVoice) => LanguageNames.TryGetValue(externalVoice, out string? label) ? label : externalVoice;

    public static string FormatLabel(string modelId)
    {
        string language = GetLanguagePrefix(modelId);
        // With no usable prefix, the whole id is treated as the variant.
        string variant = language.Length > 0 ? modelId[(language.Length + 1)..] : modelId;
        // A fixed label from VariantLabels overrides the generated one, but only for the
        // GetString12 language.
        if (language == StringTable.GetString12() && VariantLabels.TryGetValue(variant, out string? label)) return label;
        variant = SeparateTrailingDigits(variant);
        // An empty variant falls back to the raw id rather than indexing into an empty string.
        if (variant.Length <= 0) return modelId;
        // Capitalises only the first character, independent of culture.
        return char.ToUpperInvariant(variant[0]) + variant[1..];
    }

    public static IReadOnlyList<string> SortedKeys(IEnumerable<string> installed)
    {
        // Prefixes are deduplicated with ordinal comparison, so ids that differ only in case stay
        // distinct.
        HashSet<string> set = installed.Select(GetLanguagePrefix).ToHashSet(StringComparer.Ordinal);
        List<string> result = PreferredOrder.Where(set.Contains).ToList();
        // Prefixes without a LanguageNames entry are appended in ordinal order. Because the
        // LanguageNames keys match PreferredOrder, each distinct prefix appears exactly once, and
        // the two tables must stay in step to keep that true.
        result.AddRange(set.Where(x => !LanguageNames.ContainsKey(x)).OrderBy(x => x, StringComparer.Ordinal));
        return result;
    }

    /// <summary>
    /// Walks back from the end over digit characters and inserts StringTable.GetString73 before
    /// them. "abc12" stops at index 3 and becomes "abc" + separator + "12", while a value with no
    /// trailing digits is returned as is.
    /// </summary>
    private static string SeparateTrailingDigits(string value)
    {
        int end = value.Length;
        while (end > 0 && char.IsDigit(value[end - 1])) end--;
        return end != value.Length ? value[..end] + StringTable.GetString73() + value[end..] : value;
    }

    /// <summary>
    /// Display order for known language keys; SortedKeys keeps only those present among installed
    /// models.
    /// </summary>
    private static readonly string[] PreferredOrder =
    [
        StringTable.GetString12(), StringTable.GetString221(), StringTable.GetString222(), StringTable.GetString223(), StringTable.GetString224(),
        StringTable.GetString225(), StringTable.GetString226(), StringTable.GetString227(), StringTable.GetString228(), StringTable.GetString229(),
        StringTable.GetString230(), StringTable.GetString231(), StringTable.GetString232(), StringTable.GetString233(), StringTable.GetString234(),
        StringTable.GetString235(), StringTable.GetString236(), StringTable.GetString237(), StringTable.GetString238(), StringTable.GetString239()
    ];

    /// <summary>
    /// Maps each language key to its display name; Translate uses it, and SortedKeys uses it to
    /// detect unknown prefixes.
    /// </summary>
    private static readonly Dictionary<string, string> LanguageNames = new(StringComparer.Ordinal)
    {
        [StringTable.GetString12()] = StringTable.GetString240(), [StringTable.GetString221()] = StringTable.GetString241(),
        [StringTable.GetString222()] = StringTable.GetString242(), [StringTable.GetString223()] = StringTable.GetString243(),
        [StringTable.GetString224()] = StringTable.GetString244(), [StringTable.GetString225()] = StringTable.GetString245(),
        [StringTable.GetString226()] = StringTable.GetString246(), [StringTable.GetString227()] = StringTable.GetString247(),
        [StringTable.GetString228()] = StringTable.GetString248(), [StringTable.GetString229()] = StringTable.GetString249(),
        [StringTable.GetString230()] = StringTable.GetString250(), [StringTable.GetString231()] = StringTable.GetString251(),
        [StringTable.GetString232()] = StringTable.GetString252(), [StringTable.GetString233()] = StringTable.GetString253(),
        [StringTable.GetString234()] = StringTable.GetString254(), [StringTable.GetString235()] = StringTable.GetString255(),
        [StringTable.GetString236()] = StringTable.GetString256(), [StringTable.GetString237()] = StringTable.GetString257(),
        [StringTable.GetString238()] = StringTable.GetString258(), [StringTable.GetString239()] = StringTable.GetString259()
    };

    /// <summary>
    /// Variant suffixes that IsKnownVariant accepts for the GetString12 language.
    /// </summary>
    private static readonly HashSet<string> KnownVariants = new(StringComparer.Ordinal)
    {
        StringTable.GetString260(), StringTable.GetString261(), StringTable.GetString262(), StringTable.GetString263(), StringTable.GetString264(),
        StringTable.GetString265(), StringTable.GetString266(), StringTable.GetString267(), StringTable.GetString268()
    };

    /// <summary>
    /// Fixed display labels for variants of the GetString12 language, checked before the generated
    /// label.
    /// </summary>
    private static readonly Dictionary<string, string> VariantLabels = new(StringComparer.Ordinal)
    {
        [StringTable.GetString269()] = StringTable.GetString270(), [StringTable.GetString271()] = StringTable.GetString272(),
        [StringTable.GetString273()] = StringTable.GetString274(), [StringTable.GetString275()] = StringTable.GetString276(),
        [StringTable.GetString277()] = StringTable.GetString278(), [StringTable.GetString279()] = StringTable.GetString280(),
        [StringTable.GetString281()] = StringTable.GetString282(), [StringTable.GetString283()] = StringTable.GetString284(),
        [StringTable.GetString285()] = StringTable.GetString286(), [StringTable.GetString287()] = StringTable.GetString288(),
        [StringTable.GetString289()] = StringTable.GetString290(), [StringTable.GetString291()] = StringTable.GetString292(),
        [StringTable.GetString293()] = StringTable.GetString294(), [StringTable.GetString295()] = StringTable.GetString296(),
        [StringTable.GetString297()] = StringTable.GetString298(), [StringTable.GetString299()] = StringTable.GetString300(),
        [StringTable.GetString301()] = StringTable.GetString302(), [StringTable.GetString303()] = StringTable.GetString304(),
        [StringTable.GetString305()] = StringTable.GetString306(), [StringTable.GetString307()] = StringTable.GetString308()
    };
}
