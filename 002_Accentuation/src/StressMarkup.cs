using System.Collections.Generic;
using System.Text;

namespace Accentuation;

/// <summary>
/// Знак ударения - комбинируемое острое ударение (U+0301) после ударной буквы.
/// </summary>
public static class StressMarkup
{
    /// <summary>
    /// Текст без знаков ударения и позиции ударных букв в этом тексте.
    /// </summary>
    public static (string, List<int>) RemoveStress(string text)
    {
        var builder = new StringBuilder(text.Length);
        var positions = new List<int>();
        foreach (char c in text)
        {
            if (c == '\u0301')
            {
                // A mark with no letter before it is dropped without a position.
                if (builder.Length > 0) positions.Add(builder.Length - 1);
                continue;
            }
            builder.Append(c);
        }
        return (builder.ToString(), positions);
    }
}
