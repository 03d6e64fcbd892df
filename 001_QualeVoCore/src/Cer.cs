using System.Text;

namespace QualeVo.Core;

/// <summary>
/// CER по расстоянию Левенштейна. Нормализация: нижний регистр, пунктуация отбрасывается,
/// пробелы схлопываются - иначе CER расходится по оформлению, а не по содержанию.
/// </summary>
public static class Cer
{
    public static double Compute(string reference, string hypothesis)
    {
        var r = Normalize(reference);
        var h = Normalize(hypothesis);
        // An empty normalized reference gives 0 for an empty hypothesis and 1 otherwise, which
        // avoids dividing by zero.
        if (r.Length == 0) return h.Length == 0 ? 0 : 1;
        // Левенштейн по символам с двумя строками DP.
        var prev = new int[h.Length + 1];
        var cur = new int[h.Length + 1];
        for (var j = 0; j <= h.Length; j++) prev[j] = j;
        for (var i = 1; i <= r.Length; i++)
        {
            cur[0] = i;
            for (var j = 1; j <= h.Length; j++)
            {
                var cost = r[i - 1] == h[j - 1] ? 0 : 1;
                // Deletion, insertion or substitution, whichever is cheapest; for example "abc"
                // against "abd" scores 1, so CER is 1/3.
                cur[j] = Math.Min(Math.Min(prev[j] + 1, cur[j - 1] + 1), prev[j - 1] + cost);
            }
            (prev, cur) = (cur, prev);
        }
        // After the final swap, prev holds the last computed row. CER can exceed 1 when the
        // hypothesis is longer than the reference.
        return (double)prev[h.Length] / r.Length;
    }

    /// <summary>Символьная нормализация.</summary>
    public static string Normalize(string s)
    {
        var sb = new StringBuilder(s.Length);
        var space = false;
        foreach (var c in s.ToLowerInvariant())
        {
            // Punctuation is dropped without marking a gap, so "a,b" becomes "ab" while "a , b"
            // becomes "a b".
            if (char.IsLetterOrDigit(c))
            {
                // A space is written only between two kept runs, so leading and trailing
                // whitespace never reach the output.
                if (space && sb.Length > 0) sb.Append(' ');
                space = false;
                sb.Append(c);
            }
            else if (char.IsWhiteSpace(c)) space = true;
        }
        return sb.ToString();
    }
}
