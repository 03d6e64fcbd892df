/*
 * Masks profane Cyrillic words by replacing each one with "***" and leaving everything between
 * words untouched. Censor splits the text into letter runs and separators, then rebuilds it,
 * passing each run through IsMat. IsMat lowercases the run and turns ё into е. It then checks the
 * run against the exact-form set, and after that against the root table.
 */
using System.Text.RegularExpressions;

namespace QualeVo.Core.PostProcess;

/// <summary>
/// Словарное маскирование мата в декодированном тексте: заменяет на «***» слова, совпадающие
/// со словоформой из списка или начинающиеся с корня из таблицы (с ограниченной длиной окончания).
/// </summary>
public static class MatFilter
{
    /// <summary>
    /// Only Cyrillic letter runs count as words, so digits, Latin letters and hyphens split them,
    /// and each half of a hyphenated word is checked separately.
    /// </summary>
    private static readonly Regex WordRe = new("[а-яё]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Each value is the largest number of letters allowed after the root. For example, "сук" with
    /// 1 matches "сука" (1 extra letter) but not "сукно" (2 extra letters).
    /// </summary>
    private static readonly Dictionary<string, int> MatRoots = new()
    {
        ["хуй"] = 4, ["хуе"] = 8, ["хуи"] = 6, ["хуя"] = 3, ["наху"] = 6, ["оху"] = 8, ["пизд"] = 11, ["распизд"] = 7, ["испизд"] = 6, ["опизд"] = 7, ["еб"] = 9, ["заеб"] = 5, ["наеб"] = 5, ["разъеб"] = 6, ["въеб"] = 4, ["выеб"] = 4, ["съеб"] = 4, ["поеб"] = 4, ["отъеб"] = 4, ["приеб"] = 4, ["перееб"] = 4, ["доеб"] = 4, ["изъеб"] = 4, ["подъеб"] = 5, ["объеб"] = 4, ["надъеб"] = 4, ["уеб"] = 6, ["долбоеб"] = 4, ["бляд"] = 6, ["бля"] = 1, ["елд"] = 5, ["залуп"] = 6, ["гандон"] = 7, ["мудак"] = 4, ["мудач"] = 4, ["пидор"] = 5, ["пидр"] = 4, ["пидар"] = 4, ["шлюх"] = 5, ["шлюш"] = 3, ["сук"] = 1, ["суч"] = 4, ["курв"] = 4, ["дроч"] = 6, ["задроч"] = 5, ["задрот"] = 3, ["бзд"] = 6, ["говн"] = 5, ["говен"] = 4, ["заговн"] = 4, ["уговн"] = 4, ["оговн"] = 4, ["дерьм"] = 5, ["наср"] = 5, ["обоср"] = 7, ["заср"] = 4, ["поср"] = 4, ["выср"] = 4, ["насс"] = 3, ["обосс"] = 6, ["засс"] = 4, ["посс"] = 4, ["усс"] = 2
    };
    /// <summary>
    /// Entries must be lowercase and free of ё, because the lookup uses the folded word and exact
    /// default string equality.
    /// </summary>
    private static readonly HashSet<string> MatForms = new()
    {
        "ахуев", "ахуевший", "ахуел", "ахуела", "ахуели", "ахуенно", "ахуенный", "ахуеть", "блять", "ебаш", "ебаши", "ебашь", "манда", "мандами", "мандах", "манде", "мандовошка", "мандой", "мандою", "манду", "манды", "мудень", "мудил", "мудила", "мудило", "мудилы", "мудни", "мудоеб", "мудоебище", "срака", "срал", "срала", "срали", "срать", "срач", "срет", "сру", "срут", "ссал", "ссала", "ссали", "ссат", "ссать", "ссут", "ссы", "ссыть", "сукин", "сукина", "сукину", "сукины", "уссал", "уссались", "уссался", "уссаться"
    };

    /// <summary>Заменяет на «***» алфавитные сегменты, признанные матом.</summary>
    public static string Censor(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        // The pattern has no capture groups, so Split returns one more piece than there are
        // matches. For example, "ну, да!" gives parts "", ", ", "!" and matches "ну", "да", so
        // parts[i + 1] is always the separator after match i.
        var parts = WordRe.Split(text);
        var matches = WordRe.Matches(text);
        var sb = new System.Text.StringBuilder(parts[0]);
        for (var i = 0; i < matches.Count; i++)
        {
            sb.Append(IsMat(matches[i].Value) ? "***" : matches[i].Value);
            sb.Append(parts[i + 1]);
        }
        return sb.ToString();
    }

    /// <summary>Буква ё считается буквой е для таблицы корней.</summary>
    private static bool IsMat(string word)
    {
        var w = word.ToLowerInvariant().Replace('ё', 'е');
        // Single-letter words are never masked.
        if (w.Length < 2) return false;
        if (MatForms.Contains(w)) return true;
        foreach (var (root, maxSuffix) in MatRoots)
            if (w.StartsWith(root, StringComparison.Ordinal) && w.Length - root.Length <= maxSuffix)
                return true;
        return false;
    }
}
