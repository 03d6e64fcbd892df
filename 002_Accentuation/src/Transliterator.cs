/*
 * Transliterates text in two passes: ordered substring replacements from SingleLiterals, then a
 * per-character lookup in KeyboardMap. Both tables are built from StringTable once, during static
 * initialization, and every call reads them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Localization;

namespace Accentuation;

/// <summary>
/// Пользовательский класс для работы с текстом.
/// </summary>
public static class Transliterator
{
    /// <summary>
    /// Построение карты посимвольных замен из таблицы строк.
    /// </summary>
    private static Dictionary<char, char> BuildKeyboardMap()
    {
        Dictionary<char, char> keyboardMap = new();
        // Characters are paired by index, so surplus characters in the longer string are ignored;
        // for lengths 5 and 3, only the first 3 pairs are mapped.
        int minLength = Math.Min(StringTable.GetString515().Length, StringTable.GetString516().Length);

        // If a source character repeats, the later index overwrites the earlier mapping.
        for (int i = 0; i < minLength; ++i)
            keyboardMap[StringTable.GetString515()[i]] = StringTable.GetString516()[i];

        return keyboardMap;
    }

    /// <summary>
    /// Правила замены подстрок, применяемые по порядку.
    /// </summary>
    private static readonly (string, string)[] SingleLiterals = new (string, string)[]
    {
        (StringTable.GetString517(), StringTable.GetString518()),
        (StringTable.GetString519(), StringTable.GetString520()),
        (StringTable.GetString521(), StringTable.GetString522()),
        (StringTable.GetString523(), StringTable.GetString524()),
        (StringTable.GetString525(), StringTable.GetString526()),
        (StringTable.GetString527(), StringTable.GetString472()),
        (StringTable.GetString528(), StringTable.GetString529()),
        (StringTable.GetString530(), StringTable.GetString441()),
        (StringTable.GetString531(), StringTable.GetString449()),
        (StringTable.GetString532(), StringTable.GetString451()),
        (StringTable.GetString533(), StringTable.GetString534()),
        (StringTable.GetString535(), StringTable.GetString536()),
        (StringTable.GetString537(), StringTable.GetString413()),
        (StringTable.GetString538(), StringTable.GetString414())
    };

    /// <summary>
    /// Карта посимвольных замен.
    /// </summary>
    private static readonly Dictionary<char, char> KeyboardMap = BuildKeyboardMap();

    /// <summary>
    /// Транслитерация текста: замена подстрок, затем посимвольная замена.
    /// </summary>
    public static string Transliterate(string text)
    {
        // The rules run in array order, each on the previous result, so an earlier replacement can
        // create or remove matches for later ones. A null text throws here.
        foreach (var rule in SingleLiterals)
        {
            string oldString = rule.Item1;
            string newString = rule.Item2;
            text = text.Replace(oldString, newString);
        }

        // Использование StringBuilder для более эффективной работы со строками.
        var builder = new StringBuilder(text.Length);

        // The pass is single-step: mapped characters are not looked up again, and characters
        // absent from the map are copied unchanged.
        foreach (var c in text)
            builder.Append(KeyboardMap.TryGetValue(c, out var mappedChar) ? mappedChar : c);

        return builder.ToString();
    }
}
