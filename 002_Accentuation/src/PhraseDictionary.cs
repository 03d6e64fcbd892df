using System;
using System.Collections.Generic;

namespace Accentuation;

/// <summary>
/// Замены целых фраз при нормализации (без учёта регистра): фраза → как её произносить.
/// </summary>
public sealed class PhraseDictionary
{
    private readonly Dictionary<string, string> phrases;

    public PhraseDictionary(IEnumerable<KeyValuePair<string, string>> entries)
    {
        phrases = new Dictionary<string, string>(entries, StringComparer.OrdinalIgnoreCase);
    }

    public bool TryLookup(string phrase, out string replacement)
    {
        return phrases.TryGetValue(phrase, out replacement!);
    }
}
