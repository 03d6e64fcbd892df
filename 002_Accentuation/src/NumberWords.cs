using System.Collections.Generic;
using System.Linq;

namespace Accentuation;

/// <summary>
/// Целое число цифрами → количественное числительное словами (мужской род, именительный падеж).
/// </summary>
public static class NumberWords
{
    private static readonly string[] Units = { "ноль", "один", "два", "три", "четыре", "пять", "шесть", "семь", "восемь", "девять",
        "десять", "одиннадцать", "двенадцать", "тринадцать", "четырнадцать", "пятнадцать", "шестнадцать", "семнадцать", "восемнадцать", "девятнадцать" };
    private static readonly string[] Tens = { "", "", "двадцать", "тридцать", "сорок", "пятьдесят", "шестьдесят", "семьдесят", "восемьдесят", "девяносто" };
    private static readonly string[] Hundreds = { "", "сто", "двести", "триста", "четыреста", "пятьсот", "шестьсот", "семьсот", "восемьсот", "девятьсот" };

    // Разряды: формы для 1, 2-4, 5+ и женский ли род.
    private static readonly (string One, string Few, string Many, bool Feminine)[] Scales =
    {
        ("тысяча", "тысячи", "тысяч", true),
        ("миллион", "миллиона", "миллионов", false),
        ("миллиард", "миллиарда", "миллиардов", false),
        ("триллион", "триллиона", "триллионов", false),
        ("квадриллион", "квадриллиона", "квадриллионов", false),
        ("квинтиллион", "квинтиллиона", "квинтиллионов", false),
    };

    /// <summary>
    /// Необязательный минус и цифры; иначе текст возвращается без изменений. Число длиннее
    /// 18 цифр читается по цифрам.
    /// </summary>
    public static string SpellNumberText(string text)
    {
        // Leading zeros are accepted, so "007" reads as "семь", and "-0" gives "минус ноль".
        bool negative = text.StartsWith('-');
        string digits = negative ? text[1..] : text;
        // An empty string or a lone "-" comes back unchanged.
        if (digits.Length == 0 || !digits.All(char.IsAsciiDigit))
        {
            return text;
        }

        // Eighteen digits always fit in ulong. Longer numbers are read digit by digit, so
        // "1234567890123456789" starts "один два три".
        string words = digits.Length > 18
            ? string.Join(' ', digits.Select(d => Units[d - '0']))
            : Spell(ulong.Parse(digits));
        return negative ? "минус " + words : words;
    }

    private static string Spell(ulong number)
    {
        if (number == 0)
        {
            return Units[0];
        }

        var parts = new List<string>();
        // Groups of three digits from the highest scale down to the units.
        for (int scale = Scales.Length; scale >= 0; scale--)
        {
            ulong divisor = 1;
            for (int i = 0; i < scale; i++) divisor *= 1000;
            int group = (int)(number / divisor % 1000);
            if (group == 0)
            {
                continue;
            }

            // Only thousands take the feminine forms, giving "две тысячи" but "два миллиона".
            bool feminine = scale == 1;
            parts.AddRange(SpellGroup(group, feminine));
            if (scale > 0)
            {
                var (one, few, many, _) = Scales[scale - 1];
                int lastTwo = group % 100, last = group % 10;
                // Endings 11 to 14 are checked before the last digit: 12000 reads "двенадцать
                // тысяч", and 21000 reads "двадцать одна тысяча".
                parts.Add(lastTwo is >= 11 and <= 14 ? many : last == 1 ? one : last is >= 2 and <= 4 ? few : many);
            }
        }
        return string.Join(' ', parts);
    }

    private static IEnumerable<string> SpellGroup(int group, bool feminine)
    {
        if (group >= 100) yield return Hundreds[group / 100];
        int rest = group % 100;
        if (rest >= 20)
        {
            yield return Tens[rest / 10];
            rest %= 10;
        }
        // A zero remainder adds no word, so 100 reads "сто" and 20 reads "двадцать".
        if (rest == 0) yield break;
        yield return feminine && rest == 1 ? "одна" : feminine && rest == 2 ? "две" : Units[rest];
    }
}
