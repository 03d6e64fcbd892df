using System.Text;

namespace Accentuation;

/// <summary>
/// Чистка текста перед озвучиванием: управляющие символы становятся пробелами, пробельные серии
/// схлопываются в один пробел, края обрезаются.
/// </summary>
public static class TextCleaner
{
    public static string Clean(string text)
    {
        var builder = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            bool space = char.IsWhiteSpace(c) || char.IsControl(c);
            if (!space)
                builder.Append(c);
            else if (builder.Length > 0 && builder[^1] != ' ')
                builder.Append(' ');
        }
        return builder.ToString().TrimEnd();
    }
}
