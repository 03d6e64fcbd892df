/*
 * Rewrites the words of a text from a loaded word-to-replacement table, keeping each original
 * word's capitalization and logging every change. Load reads tab-separated key and value lines.
 * When a key differs from its stripped form from StressMarkup.RemoveStress, it also adds that
 * stripped form, mapped through MarkStress. RestoreText runs the word regex over the text, and
 * EvaluateMatch looks up each match and appends changed words to a log list shared through the
 * closure.
 */
using System.Text.RegularExpressions;
using Localization;

namespace Accentuation;

public sealed class YoDictionary
{
    private const string StressAccent = "\u0301";

    private static readonly Regex WordPattern = new(StringTable.GetString36(), RegexOptions.Compiled);

    private readonly Dictionary<string, string> _words;

    private YoDictionary(Dictionary<string, string> words)
        => _words = words;

    /// <summary>
    /// Количество (размер) загруженных пар.
    /// </summary>
    public int WordCount()
        => _words.Count;

    public static YoDictionary Load(string path)
    {
        var words = new Dictionary<string, string>(600000, StringComparer.Ordinal);
        foreach (string line in FileLoader.ReadLines(path))
        {
            int t = line.IndexOf('\t');
            string k = line[..t], v;
            words[k] = v = line[(t + 1)..];

            string stripped = StressMarkup.RemoveStress(k).Item1;
            // A stripped form never overwrites an existing entry, but a later line whose key
            // equals it does overwrite it, because direct keys are assigned on every line.
            if (stripped != k && !words.ContainsKey(stripped))
                words[stripped] = MarkStress(v, stripped);
        }
        return new YoDictionary(words);
    }

    /// <summary>
    /// Finds the ordinal n of the value's IsEOrYo letter that is followed by U+0301. It then
    /// inserts a string-table marker after the target's n-th such letter, unless that letter is
    /// already ё. For example, stress on the value's second such letter puts the marker after the
    /// target's second one; with no such stress the target is returned unchanged.
    /// </summary>
    private static string MarkStress(string source, string target)
    {
        int stressed = FindStressedIndex(source);
        if (stressed < 0) return target;
        int count = 0;
        for (int i = 0; i < target.Length; i++)
        {
            if (IsEOrYo(target[i]))
            {
                if (count == stressed)
                    return target[i] is 'ё' or 'Ё'
                        ? target
                        : target[..(i + 1)] + StringTable.GetString34() + target[(i + 1)..];
                count++;
            }
        }
        return target;
    }

    private static int FindStressedIndex(string word)
    {
        int count = 0;
        for (int i = 0; i < word.Length; i++)
        {
            if (IsEOrYo(word[i]))
            {
                if (i + 1 < word.Length && word[i + 1] == '\u0301') return count;
                count++;
            }
        }
        return -1;
    }

    private static bool IsEOrYo(char c) => StringTable.GetString35().Contains(c);

    /// <summary>
    /// Replace e→ё in <paramref name="text"/> and collect the rewrite log.
    /// </summary>
    /// <returns>replaced text and list of "orig=>new" rewrites.</returns>
    public (string, List<string>) RestoreText(string text)
    {
        var changes = new List<string>();
        return (WordPattern.Replace(text, m => EvaluateMatch(m, changes)), changes);
    }

    private string EvaluateMatch(Match match, List<string> changes)
    {
        string value = match.Value;
        // A miss on the normalized key is retried with ё folded to е. A word with no entry comes
        // back unchanged and is not logged.
        string key = value.ToLowerInvariant().Replace(StringTable.GetString34(), StringTable.GetString22());
        if (!_words.TryGetValue(key, out string? replacement))
        {
            if (!_words.TryGetValue(key.Replace('ё', 'е'), out replacement))
                return value;
        }

        // IsAllCaps needs at least one letter, and one-character matches fall to the first-letter
        // branch, so a lone capital only capitalizes the replacement's first character.
        if (IsAllCaps(value) && value.Length > 1)
            replacement = replacement.ToUpperInvariant();
        else if (char.IsUpper(value[0]))
            replacement = $"{char.ToUpperInvariant(replacement[0])}{replacement[1..]}";

        if (replacement != value)
        {
            changes.Add(value + StringTable.GetString639() + replacement);
        }
        return replacement;
    }

    private static bool IsAllCaps(string text)
        => text.Any(char.IsLetter) && text == text.ToUpperInvariant();
}
