/*
 * Rewrites Russian number words in a text as digits and leaves all other words in place. Convert
 * hands the text to Parse, which splits it on whitespace, classifies each token, and groups
 * neighbouring number words into sections. For each section Parse puts an empty-string slot into
 * the output token list, along with the punctuation found before and after it. Parse then folds
 * each section into one value with an error score, using levels so that each added term must sit
 * lower than the one before. Convert fills the slots in order with values formatted by PyStr, and
 * FloatPostprocessing merges decimal and minus phrasing across the joined line with regular
 * expressions.
 */
namespace QualeVo.Core.PostProcess
{
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// Нормализация русских числительных в цифры.
public static class Numberator
{
    /// <summary>
    /// A word whose tokens all carry an error above this bound is treated as plain text, and tokens
    /// above it are skipped when a section is summed.
    /// </summary>
    private const double MaxTokenError = 0.3;
    /// <summary>
    /// ASCII punctuation stripped from both ends of a token before lookup; what is stripped from a
    /// number word is kept as its slot's prefix or suffix.
    /// </summary>
    private const string Punctuation = "!\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~";

    /// Convert the text form of a number to arabic numerals
    public static string Convert(string text)
    {
        // Null and empty strings come back unchanged without parsing.
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        // Each empty string in text2numerals is a slot for one parsed number, in order. results,
        // suffixes and prefixes hold one entry per slot, so one counter indexes all three.
        var (results, text2numerals, suffixes, prefixes) = Parse(text);
        // Parse returns no slots only when the trimmed text is empty, so input made only of
        // whitespace yields an empty string instead of being echoed back.
        if (text2numerals.Count == 0)
        {
            return string.Empty;
        }

        var output = new StringBuilder();
        var numeralCounter = 0;
        // Tokens are rejoined with single spaces, so any run of whitespace in the input, tabs and
        // newlines included, becomes one space in the output.
        for (var i = 0; i < text2numerals.Count; i++)
        {
            // Only slots are empty here: every word copied from the input is non-empty because the
            // text was trimmed before splitting.
            if (text2numerals[i].Length == 0)
            {
                output.Append(prefixes[numeralCounter]).Append(PyStr(results[numeralCounter].Value));
                // prefixes holds the punctuation before the first word of the number, suffixes the
                // punctuation that trailed its last word. For "(пять," the slot prints "(", "5", ",".
                output.Append(suffixes[numeralCounter]);
                numeralCounter++;
            }
            else
            {
                output.Append(text2numerals[i]);
            }

            if (i < text2numerals.Count - 1)
            {
                output.Append(' ');
            }
        }

        // Postprocessing runs on the whole joined line, since its patterns span several tokens,
        // such as a digit group, a word and another digit group.
        return FloatPostprocessing(output.ToString());
    }

    /// Строковое представление числа как в Python str().
    internal static string PyStr(PyNum n)
    {
        // Values not flagged as float are rounded half to even and printed as whole numbers, so
        // 2.5 prints "2" and 3.5 prints "4".
        if (!n.IsFloat)
        {
            return ((long)Math.Round(n.Value, MidpointRounding.ToEven)).ToString(CultureInfo.InvariantCulture);
        }

        // An integral float below 1e16 gets a trailing ".0", so 5 flagged as float prints "5.0".
        if (n.Value == Math.Floor(n.Value) && Math.Abs(n.Value) < 1e16)
        {
            return n.Value.ToString("F0", CultureInfo.InvariantCulture) + ".0";
        }

        // Other floats use the round-trip format with a lowercase exponent, so 0.00001 prints
        // "1e-05" and 1e20 prints "1e+20".
        return n.Value.ToString("R", CultureInfo.InvariantCulture).Replace("E", "e");
    }

    private static string FloatPostprocessing(string text)
    {
        // The minus word becomes a sign only when the line already holds a digit and no " и "
        // phrase; the " и " test is a plain case-sensitive substring check. Example: "минус 5"
        // becomes "-5".
        if (text.Contains("минус", StringComparison.OrdinalIgnoreCase) && HasDigit.IsMatch(text) && !text.Contains(" и "))
        {
            text = MinusRe.Replace(text, "-");
        }

        // Joins "3 точка 14" or "3 запятая 14" into "3.14". These separators are not in Tokens, so
        // Parse leaves them as text between two slots. The patterns below expect single spaces,
        // which the rejoin in Convert guarantees.
        text = PointComma.Replace(text, "$1.$2");
        // Merges a whole part with a pure fraction slot: "пять и три десятых" parses to "5 и 0.3",
        // which becomes "5.3".
        text = AndZeroFrac.Replace(text, "$1.$2");
        // Handles a fraction word left as text after its count: "5 и 3 десятых" becomes "5.3",
        // because the whole match, unit word included, is replaced.
        text = AndFrac.Replace(text, "$1.$2");
        // The phrase is removed only with its leading space, after all the merges above have run.
        return text.Replace(" после запятой", string.Empty);
    }

    /// <summary>
    /// Any whitespace run is one separator, so no token ever contains a space.
    /// </summary>
    private static readonly Regex Ws = new(@"\s+", RegexOptions.Compiled);
    /// <summary>
    /// Matches two lowercase Cyrillic words joined by one hyphen, such as "два-три"; DigitHyphen
    /// then checks both halves against the tables.
    /// </summary>
    private static readonly Regex DigitHyphenRe = new(@"^([а-яё]+)-([а-яё]+)$", RegexOptions.Compiled);

    /// <summary>
    /// Returns, in order, one ParserResult per section, the output token list with an empty string
    /// per section, and the suffix and prefix punctuation for each section. Sections and empty
    /// slots are created in the same order, which is what lets Convert pair them with a single
    /// counter.
    /// </summary>
    private static (List<ParserResult>, List<string>, List<string>, List<string>) Parse(string text)
    {
        // The trimmed text keeps its case for copying plain words back out, while all matching
        // runs on the lowercased copy. Both are split the same way, so their token indices line
        // up.
        var raw = text.Trim();
        text = raw.ToLowerInvariant();

        if (text.Length == 0)
        {
            // For empty text a single zero result is returned with no slots, so Convert prints
            // nothing.
            return ([new ParserResult(PyNum.Int(0), 1.0)], [], [], []);
        }

        var rawTokens = Ws.Split(text);
        var rawTokensRaw = Ws.Split(raw);
        // Tables are keyed by these clean forms, with edge punctuation removed.
        var rawTokensClean = rawTokens.Select(t => t.Trim(Punctuation.ToCharArray())).ToArray();

        // Negative indices count from the end, so at tokenId 0 a lookup of tokenId - 1 reads the
        // final token; this is why several checks below test tokenId != 0 first. Out-of-range
        // indices return "\0", which matches no key. PyAt returns the lowercased token with its
        // punctuation, so "пять," does not match Tokens.
        string PyAt(int i)
        {
            var idx = i < 0 ? rawTokens.Length + i : i;
            return idx >= 0 && idx < rawTokens.Length ? rawTokens[idx] : "\0";
        }

        // Ordinal words, and the number words right before them, end up as text.
        var isOrdinal = OrdinalRawFlags(rawTokens, rawTokensClean);
        for (var tokenId = 1; tokenId < rawTokensClean.Length; tokenId++)
        {
            // "ни один", "ни одна" and "ни одной" are flagged the same way, so the phrase keeps
            // its words instead of turning into "ни 1".
            if (rawTokensClean[tokenId] is "один" or "одна" or "одной" && rawTokensClean[tokenId - 1] == "ни")
            {
                isOrdinal[tokenId] = true;
            }
        }

        // words2numbers collects finished sections, each a list of numeric tokens; sectionTokens
        // is the section being built.
        var words2numbers = new List<List<NumericToken>>();
        var sectionTokens = new List<NumericToken>();
        var textNumbers = new List<string>();
        var suffixes = new List<string>();
        var prefixes = new List<string>();
        // haveNumbers is true while a slot is open, so the next number word joins it. lastLevel is
        // the level of the previous number word, or 0 after text or a forced break.
        var haveNumbers = false;
        var lastLevel = 0;

        for (var tokenId = 0; tokenId < rawTokens.Length; tokenId++)
        {
            var token = rawTokens[tokenId];
            var tokenRaw = rawTokensRaw[tokenId];
            var tokenClean = token.Trim(Punctuation.ToCharArray());

            // A hyphenated pair of single-digit words is copied as a literal range such as "2-3".
            // It closes any open section, so it is never summed.
            var digitHyphen = DigitHyphen(tokenClean);
            if (digitHyphen != null)
            {
                textNumbers.Add(digitHyphen);
                haveNumbers = false;
                lastLevel = 0;
                if (sectionTokens.Count > 0)
                {
                    words2numbers.Add(sectionTokens);
                    sectionTokens = [];
                }
            }
            else
            {
                // The default lookup ignores fraction words, and the checks below switch to
                // fraction lookup only in a numeric context. ParseTokens checks Tokens before
                // Fractions, so a form in both tables, such as "десятой" or "сотой", keeps its
                // whole value of 10 or 100 even then.
                var numerals = ParseTokens(tokenClean);
                // "целых" and its forms count as the integer-part marker only when they sit
                // between two number words or before "и", and a fraction word follows two to four
                // tokens later. Example: in "три целых пять десятых" the word two places on is
                // "десятых", so "целых" is read as a multiplier of 1.
                if (FractionTokens.Contains(tokenClean) && tokenId != 0
                    && ((Tokens.ContainsKey(PyAt(tokenId - 1)) && Tokens.ContainsKey(PyAt(tokenId + 1))) || PyAt(tokenId + 1) == "и")
                    && (Fractions.ContainsKey(PyAt(tokenId + 2)) || Fractions.ContainsKey(PyAt(tokenId + 3)) || Fractions.ContainsKey(PyAt(tokenId + 4))))
                {
                    numerals = ParseTokens(tokenClean, fraction: true);
                }

                // A tenths form directly after a number word takes its fraction reading, as in
                // "пять десятых" giving 5 × 0.1.
                if (TenthsTokens.Contains(tokenClean) && tokenId != 0 && Tokens.ContainsKey(PyAt(tokenId - 1)))
                {
                    numerals = ParseTokens(tokenClean, fraction: true);
                }

                if (HundredthsTokens.Contains(tokenClean) && tokenId != 0 && Tokens.ContainsKey(PyAt(tokenId - 1)))
                {
                    numerals = ParseTokens(tokenClean, fraction: true);
                }

                if (ThousandthsTokens.Contains(tokenClean) && tokenId != 0 && Tokens.ContainsKey(PyAt(tokenId - 1)))
                {
                    numerals = ParseTokens(tokenClean, fraction: true);
                }

                if (TenThousandthsTokens.Contains(tokenClean) && tokenId != 0 && Tokens.ContainsKey(PyAt(tokenId - 1)))
                {
                    numerals = ParseTokens(tokenClean, fraction: true);
                }

                // A bare "тысяча" not preceded by "одна" gets an implicit one in front, so "тысяча
                // двести" yields 1 × 1000 + 200 = 1200. Any open section is closed first, so "пять
                // тысяча" becomes two numbers. Setting lastLevel to 1 lets the level test below
                // see a rise from units to thousands, which does not split.
                if (token == "тысяча" && (tokenId == 0 || PyAt(tokenId - 1) != "одна"))
                {
                    numerals = [new NumericToken(new Numeral(1, 1), 0.0), numerals[0]];
                    lastLevel = 1;
                    if (sectionTokens.Count > 0)
                    {
                        words2numbers.Add(sectionTokens);
                        sectionTokens = [];
                    }

                    haveNumbers = false;
                }

                // Singular "тысячная", "десятая" and "сотая" not after "одна" are read as the
                // whole numbers 1000, 10 and 100 in a section of their own, overriding any
                // fraction reading chosen above. After "одна" the earlier lookup stands, so "одна
                // сотая" gives 1 × 0.01 = 0.01.
                if (token == "тысячная" && (tokenId == 0 || PyAt(tokenId - 1) != "одна"))
                {
                    numerals = [new NumericToken(new Numeral(1000, 1), 0.0)];
                    lastLevel = 0;
                    if (sectionTokens.Count > 0)
                    {
                        words2numbers.Add(sectionTokens);
                        sectionTokens = [];
                    }

                    haveNumbers = false;
                }

                if (token == "десятая" && (tokenId == 0 || PyAt(tokenId - 1) != "одна"))
                {
                    numerals = [new NumericToken(new Numeral(10, 1), 0.0)];
                    lastLevel = 0;
                    if (sectionTokens.Count > 0)
                    {
                        words2numbers.Add(sectionTokens);
                        sectionTokens = [];
                    }

                    haveNumbers = false;
                }

                if (token == "сотая" && (tokenId == 0 || PyAt(tokenId - 1) != "одна"))
                {
                    numerals = [new NumericToken(new Numeral(100, 1), 0.0)];
                    lastLevel = 0;
                    if (sectionTokens.Count > 0)
                    {
                        words2numbers.Add(sectionTokens);
                        sectionTokens = [];
                    }

                    haveNumbers = false;
                }

                // A "ноль" past the first token is forced into a section of its own, so "пять
                // ноль" stays "5 0"; at position 0 the test reads the final token through PyAt.
                // Resetting lastLevel to 0 keeps the level test from splitting again.
                if (token == "ноль" && (tokenId != 0 || PyAt(tokenId - 1) == "ноль"))
                {
                    numerals = [new NumericToken(new Numeral(0, 1), 0.0), numerals[0]];
                    lastLevel = 0;
                    if (sectionTokens.Count > 0)
                    {
                        words2numbers.Add(sectionTokens);
                        sectionTokens = [];
                    }

                    haveNumbers = false;
                }

                // skip section if level down appeared
                if (numerals[0] != null)
                {
                    var lastLevelOld = lastLevel;
                    // The level of the last token is used, so an implicit one put in front of
                    // "тысяча" does not count and the word compares at level 4.
                    lastLevel = numerals[numerals.Count - 1].Numeral.Level;
                    var firstIsTeen = numerals[0].Numeral.IsElevenToNineteen;
                    // A new section starts, with no text in between, when the level rises within
                    // units to hundreds, repeats, or drops from tens or units to a teen. So "пять
                    // двадцать" gives "5 20", "два три" gives "2 3" and "двадцать одиннадцать"
                    // gives "20 11", while "двадцать пять" stays 25. A level of 0, after a reset
                    // or a "целых" marker, never splits.
                    if (lastLevel != 0 && lastLevelOld != 0)
                    {
                        if ((lastLevelOld < lastLevel && lastLevel <= 3) || lastLevel == lastLevelOld
                            || (lastLevel < lastLevelOld && lastLevelOld <= 2 && firstIsTeen))
                        {
                            words2numbers.Add(sectionTokens);
                            sectionTokens = [];
                            haveNumbers = false;
                        }
                    }
                }

                // mark as ordinal if required
                if (isOrdinal[tokenId])
                {
                    // Ordinal flags override every reading above, so "двадцать первый" is copied
                    // out as words.
                    numerals = [null];
                }

                // remove meaningless words
                var fix = true;
                // A word counts as a number only if its list starts non-null and at least one
                // token has error within MaxTokenError; a leading null ends the scan with fix
                // still true.
                foreach (var num in numerals)
                {
                    if (num == null)
                    {
                        break;
                    }

                    if (num.Error <= MaxTokenError)
                    {
                        fix = false;
                        break;
                    }
                }

                if (fix)
                {
                    numerals = [null];
                }

                // add result to phrase or save src token for non numeral words
                if (numerals[0] != null)
                {
                    // The prefix is the leading punctuation of the first word in a slot; later
                    // words of the same slot do not change it.
                    var unprefixed = token.TrimStart(Punctuation.ToCharArray());
                    if (!haveNumbers)
                    {
                        textNumbers.Add(string.Empty);
                        suffixes.Add(string.Empty);
                        prefixes.Add(token[..(token.Length - unprefixed.Length)]);
                        haveNumbers = true;
                    }

                    sectionTokens.AddRange(numerals);

                    // Trailing punctuation of each word in the slot overwrites the saved suffix
                    // when it is non-empty, so the slot keeps the last one seen.
                    var nonNumSuffix = unprefixed[tokenClean.Length..];
                    if (nonNumSuffix.Length > 0)
                    {
                        suffixes[suffixes.Count - 1] = nonNumSuffix;
                    }
                }
                else
                {
                    // Plain words are copied with their original case and punctuation. They close
                    // the open section and reset lastLevel, so the next number word starts fresh.
                    textNumbers.Add(tokenRaw);
                    haveNumbers = false;
                    lastLevel = 0;
                    if (sectionTokens.Count > 0)
                    {
                        words2numbers.Add(sectionTokens);
                        sectionTokens = [];
                    }
                }
            }
        }

        // The last open section is flushed so it pairs with the final slot.
        if (sectionTokens.Count > 0)
        {
            words2numbers.Add(sectionTokens);
        }

        var parsed = new List<ParserResult>(words2numbers.Count);
        foreach (var tokens in words2numbers)
        {
            // number accumulates the multiplied part, such as thousands or "целых". number2
            // accumulates the pending small part. numberLevel and number2Level hold the last level
            // seen for each, and a new term must be strictly lower.
            double number = 0, number2 = 0;
            var numberLevel = 0;
            var hasNumber = false;
            var numIsFloat = false;
            var number2Level = 0;
            var hasNumber2 = false;
            var hadConflict = false;

            foreach (var n in tokens)
            {
                // A token above the error bound adds nothing and is not marked significant, so it
                // also stays out of the error average.
                if (ErrorOf(n) > MaxTokenError)
                {
                    continue;
                }

                var value = n.Numeral.Value;
                var level = n.Numeral.Level;
                var numIsFloatCurrent = n.Numeral.IsFloat;

                // A multiplier scales the pending small part into number. The first one takes the
                // pending part times its value, or its own value if nothing is pending. Example
                // "две тысячи пять": 2 is pending, "тысячи" makes number 2000, then 5 becomes the
                // new pending part.
                if (n.Numeral.IsMultiplier)
                {
                    if (!hasNumber)
                    {
                        if (!hasNumber2)
                        {
                            number = value;
                            numIsFloat = numIsFloatCurrent;
                        }
                        else
                        {
                            // Rounding to five places removes binary noise such as 3 × 0.1 =
                            // 0.30000000000000004, giving 0.3.
                            number = double.Round(number2 * value, 5);
                            numIsFloat |= numIsFloatCurrent;
                        }

                        hasNumber = true;
                        numberLevel = level;
                        hasNumber2 = false;
                        number2 = 0;
                        n.IsSignificant = true;
                    }
                    else if (numberLevel > level)
                    {
                        if (!hasNumber2)
                        {
                            number += value;
                            numIsFloat |= numIsFloatCurrent;
                        }
                        else
                        {
                            // Decimal places follow the fraction size: 1 for values of 0.1 or
                            // more, whole multipliers included, then 2, 3 and 4 for 0.01, 0.001
                            // and 0.0001, else 5. For "три целых пять десятых": 3 + 5 × 0.1,
                            // rounded to one place, is 3.5.
                            var roundN = value >= 0.1 ? 1
                                : value == 0.01 ? 2
                                : value == 0.001 ? 3
                                : value == 0.0001 ? 4 : 5;
                            number = double.Round(number + number2 * value, roundN);
                            numIsFloat |= numIsFloatCurrent;
                        }

                        numberLevel = level;
                        hasNumber2 = false;
                        number2 = 0;
                        n.IsSignificant = true;
                    }
                    else
                    {
                        // A term that does not descend is contradictory. It is marked with full
                        // error but still counted, and hadConflict then doubles the section error.
                        n.Error = 1;
                        n.IsSignificant = true;
                        hadConflict = true;
                    }
                }
                else if (!hasNumber2)
                {
                    // The first small word after the start or after a multiplier opens the pending
                    // part.
                    number2 = value;
                    number2Level = level;
                    hasNumber2 = true;
                    numIsFloat = numIsFloatCurrent;
                    n.IsSignificant = true;
                }
                else if (number2Level > level)
                {
                    number2 += value;
                    number2Level = level;
                    numIsFloat |= numIsFloatCurrent;
                    n.IsSignificant = true;
                }
                else
                {
                    // As with multipliers, a small word at the same or a higher level is kept with
                    // full error and marks the section as conflicting.
                    n.Error = 1;
                    n.IsSignificant = true;
                    hadConflict = true;
                }
            }

            double totalError;
            // An empty section gets full error.
            if (tokens.Count == 0)
            {
                totalError = 1.0;
            }
            else
            {
                // Error is averaged over significant tokens, then a conflict doubles it, capped at
                // 1.0. Example "тысяча миллион": the implicit one and "тысяча" score 0 and
                // "миллион" conflicts with 1, so 1/3 doubles to about 0.67 while the value stays
                // 1000.
                totalError = 0;
                var significant = 0;
                foreach (var n in tokens)
                {
                    if (n.IsSignificant)
                    {
                        totalError += n.Error;
                        significant++;
                    }
                }

                if (significant > 0)
                {
                    totalError /= significant;
                }
            }

            if (hadConflict)
            {
                totalError = totalError >= 0.5 ? 1.0 : totalError * 2;
            }

            double resultNum = 0;
            var resultIsFloat = false;
            if (hasNumber)
            {
                // The value is the multiplied part plus any pending part, as in 2000 + 5 for "две
                // тысячи пять". Convert reads only this value; the error travels with it in the
                // ParserResult.
                resultNum += number;
                resultIsFloat = numIsFloat;
            }

            if (hasNumber2)
            {
                resultNum += number2;
                resultIsFloat |= numIsFloat;
            }

            parsed.Add(new ParserResult(new PyNum(resultNum, resultIsFloat), totalError));
        }

        return (parsed, textNumbers, suffixes, prefixes);
    }

    private static double ErrorOf(NumericToken token) => token.Error;

    /// <summary>
    /// Static initializers run in text order, so Tokens and Fractions are built before
    /// OrdinalForms, whose builder reads Tokens; OrdinalForms must stay declared after them.
    /// </summary>
    private static readonly Dictionary<string, Numeral> Tokens = LoadTokens();
    private static readonly Dictionary<string, Numeral> Fractions = LoadFractions();

    // порядковые числительные
    private static readonly HashSet<string> OrdinalForms = BuildOrdinalForms();

    /// Флажки `is_ordinal[token_id]` из `parse`, перенесённые на сырой текст.
    private static bool[] OrdinalRawFlags(string[] rawTokens, string[] cleanTokens)
    {
        // A word is ordinal when its clean form is in OrdinalForms and the next word is not a date
        // marker, so "первое мая" stays numeric and gives "1 мая".
        var result = new bool[rawTokens.Length];
        for (var i = 0; i < rawTokens.Length; i++)
        {
            if (OrdinalForms.Contains(cleanTokens[i]))
            {
                var nextClean = i + 1 < cleanTokens.Length ? cleanTokens[i + 1] : string.Empty;
                if (!DateMarkers.Contains(nextClean))
                {
                    result[i] = true;
                }
            }
        }

        // числительные перед порядковым тоже порядковые ('двадцать первый')
        for (var i = 0; i < rawTokens.Length; i++)
        {
            if (!result[i])
            {
                continue;
            }

            // Walks back over the number words directly before an ordinal and flags them too. The
            // walk stops at a word with edge punctuation, whose lowercased token differs from its
            // clean form, at a word not in Tokens, or at a word already flagged.
            for (var j = i - 1; j >= 0; j--)
            {
                if (rawTokens[j] != cleanTokens[j])
                {
                    break;
                }

                if (!Tokens.ContainsKey(cleanTokens[j]) || result[j])
                {
                    break;
                }

                result[j] = true;
            }
        }

        return result;
    }

    private static HashSet<string> BuildOrdinalForms()
    {
        var endingsDot = new[] { "ый", "ая", "ое", "ого", "ой", "ом" };
        var endingsIu = new[] { "ой", "ая", "ое", "ого", "ой", "ом" };
        var basesDot = new[] { "перв", "втор", "четверт", "пят", "шест", "седьм", "восьм", "девят", "десят",
            "одиннадцат", "двенадцат", "тринадцат", "четырнадцат", "пятнадцат", "шестнадцат", "семнадцат",
            "восемнадцат", "девятнадцат", "двадцат", "тридцат", "сороков", "пятидесят", "шестидесят",
            "семидесят", "восьмидесят", "девяност", "сот", "двухсот", "трехсот", "трёхсот", "четырехсот",
            "четырёхсот", "пятьсот", "шестисот", "семисот", "восьмисот", "девятьсот" };
        // These stems take the ending "ой" instead of "ый" in the masculine form, as in "второй".
        var second = new HashSet<string> { "втор", "сороков", "седьм", "восьм", "шест" };
        // "третий" and the "треть-" forms follow their own pattern and are added directly.
        var forms = new HashSet<string> { "третий" };
        foreach (var b in basesDot)
        {
            foreach (var e in second.Contains(b) ? endingsIu : endingsDot)
            {
                forms.Add(b + e);
            }
        }

        foreach (var e in new[] { "я", "е", "его", "ей", "ем" })
        {
            forms.Add("треть" + e);
        }

        // Only candidates present in Tokens are kept, so generated forms missing from the table,
        // such as "сотая", are never flagged as ordinals.
        var present = new HashSet<string>();
        foreach (var f in forms)
        {
            if (Tokens.ContainsKey(f))
            {
                present.Add(f);
            }
        }

        return present;
    }

    /// `tokens.get(token)` и его возможное `fractions.get(token)`.
    private static List<NumericToken> ParseTokens(string token, bool fraction = false)
    {
        // Tokens is checked first, so a word in both tables keeps its Tokens meaning even when
        // fraction is true. Each hit returns a new NumericToken with error 0, which later scoring
        // may change. A miss yields a one-element list holding null, the marker the caller tests.
        if (Tokens.TryGetValue(token, out var numeral))
        {
            return [new NumericToken(numeral, 0.0)];
        }

        if (fraction && Fractions.TryGetValue(token, out var frac))
        {
            return [new NumericToken(frac, 0.0)];
        }

        return [null];
    }

    /// &lt;первый&gt;-&lt;второй&gt; (напр. "два-три").
    private static string DigitHyphen(string cleanToken)
    {
        // "два-три" gives "2-3" and "одна-две" gives "1-2". "двадцать-тридцать" returns null, so
        // the whole word is then looked up as one token, finds no entry and stays as text.
        var m = DigitHyphenRe.Match(cleanToken);
        if (!m.Success)
        {
            return null;
        }

        if (!Tokens.TryGetValue(m.Groups[1].Value, out var a) || !Tokens.TryGetValue(m.Groups[2].Value, out var b))
        {
            return null;
        }

        var first = (int)a.Value;
        var second = (int)b.Value;
        // Both halves must be plain single-digit words from SingleDigitWords, so inflected forms
        // such as "двух" are rejected even though Tokens knows them.
        if (SingleDigitWords.Contains(m.Groups[1].Value) && SingleDigitWords.Contains(m.Groups[2].Value)
            && first is >= 0 and <= 9 && second is >= 0 and <= 9)
        {
            return first + "-" + second;
        }

        return null;
    }

    private static readonly HashSet<string> SingleDigitWords = new()
    {
        "ноль", "один", "одна", "два", "две", "три", "четыре", "пять", "шесть", "семь", "восемь", "девять",
    };

    /// <summary>
    /// Month names in the genitive and forms of "год"; an ordinal directly before one of these is
    /// not flagged, as in "первое мая".
    /// </summary>
    private static readonly HashSet<string> DateMarkers = new()
    {
        "января", "февраля", "марта", "апреля", "мая", "июня", "июля", "августа", "сентября", "октября", "ноября",
        "декабря", "год", "года", "году",
    };

    /// <summary>
    /// Case forms that switch a word to fraction lookup, but only in a numeric context. A form
    /// missing from Fractions, such as "тысячной", stays text unless Tokens has it.
    /// </summary>
    private static readonly string[] FractionTokens = { "целых", "целой", "целым", "целая" };
    private static readonly string[] TenthsTokens = { "десятых", "десятой", "десятым", "десятая" };
    private static readonly string[] HundredthsTokens = { "сотых", "сотой", "сотым", "сотая" };
    private static readonly string[] ThousandthsTokens = { "тысячных", "тысячной", "тысячным", "тысячная" };
    private static readonly string[] TenThousandthsTokens = { "десятитысячных", "десятитысячной", "десятитысячным", "десятитысячная" };

    /// <summary>
    /// The second argument is the level that section splitting and summing compare: 1 for units and
    /// teens, 2 for tens, 3 for hundreds, then 4 to 7 for thousand, million, billion and trillion.
    /// Teens carry an extra flag used by the teen check when splitting sections, and the scale
    /// words carry the flag that makes them multipliers.
    /// </summary>
    private static Dictionary<string, Numeral> LoadTokens()
    {
        return new Dictionary<string, Numeral>
        {
            ["ноль"] = new(0, 1),
            ["нулю"] = new(0, 1),
            ["нолю"] = new(0, 1),
            ["ноля"] = new(0, 1),
            ["полтора"] = new(1.5, 1),
            ["полторы"] = new(1.5, 1),
            ["один"] = new(1, 1),
            ["одна"] = new(1, 1),
            ["одной"] = new(1, 1),
            ["первое"] = new(1, 1),
            ["первый"] = new(1, 1),
            ["первая"] = new(1, 1),
            ["первого"] = new(1, 1),
            ["первой"] = new(1, 1),
            ["первом"] = new(1, 1),
            ["два"] = new(2, 1),
            ["две"] = new(2, 1),
            ["двум"] = new(2, 1),
            ["двух"] = new(2, 1),
            ["второе"] = new(2, 1),
            ["второй"] = new(2, 1),
            ["вторая"] = new(2, 1),
            ["второго"] = new(2, 1),
            ["втором"] = new(2, 1),
            ["три"] = new(3, 1),
            ["трем"] = new(3, 1),
            ["трех"] = new(3, 1),
            ["трёх"] = new(3, 1),
            ["трём"] = new(3, 1),
            ["третье"] = new(3, 1),
            ["третий"] = new(3, 1),
            ["третья"] = new(3, 1),
            ["третьего"] = new(3, 1),
            ["третьей"] = new(3, 1),
            ["третьем"] = new(3, 1),
            ["четыре"] = new(4, 1),
            ["четырем"] = new(4, 1),
            ["четырех"] = new(4, 1),
            ["четырём"] = new(4, 1),
            ["четырёх"] = new(4, 1),
            ["четвертое"] = new(4, 1),
            ["четвертый"] = new(4, 1),
            ["четвертая"] = new(4, 1),
            ["четвертого"] = new(4, 1),
            ["четвертой"] = new(4, 1),
            ["четвертом"] = new(4, 1),
            ["пять"] = new(5, 1),
            ["пяти"] = new(5, 1),
            ["пятое"] = new(5, 1),
            ["пятый"] = new(5, 1),
            ["пятая"] = new(5, 1),
            ["пятого"] = new(5, 1),
            ["пятой"] = new(5, 1),
            ["пятом"] = new(5, 1),
            ["шесть"] = new(6, 1),
            ["шести"] = new(6, 1),
            ["шестое"] = new(6, 1),
            ["шестой"] = new(6, 1),
            ["шестая"] = new(6, 1),
            ["шестого"] = new(6, 1),
            ["шестом"] = new(6, 1),
            ["семь"] = new(7, 1),
            ["семи"] = new(7, 1),
            ["седьмое"] = new(7, 1),
            ["седьмой"] = new(7, 1),
            ["седьмая"] = new(7, 1),
            ["седьмого"] = new(7, 1),
            ["седьмом"] = new(7, 1),
            ["восемь"] = new(8, 1),
            ["восьми"] = new(8, 1),
            ["восьмое"] = new(8, 1),
            ["восьмой"] = new(8, 1),
            ["восьмая"] = new(8, 1),
            ["восьмого"] = new(8, 1),
            ["восьмом"] = new(8, 1),
            ["девять"] = new(9, 1),
            ["девяти"] = new(9, 1),
            ["девятое"] = new(9, 1),
            ["девятый"] = new(9, 1),
            ["девятая"] = new(9, 1),
            ["девятого"] = new(9, 1),
            ["девятой"] = new(9, 1),
            ["девятом"] = new(9, 1),
            ["десять"] = new(10, 1),
            ["десятью"] = new(10, 1),
            ["десяти"] = new(10, 1),
            ["десятое"] = new(10, 1),
            ["десятый"] = new(10, 1),
            ["десятая"] = new(10, 1),
            ["десятой"] = new(10, 1),
            ["десятого"] = new(10, 1),
            ["десятом"] = new(10, 1),
            ["одиннадцать"] = new(11, 1, false, true),
            ["одиннадцатью"] = new(11, 1, false, true),
            ["одиннадцати"] = new(11, 1, false, true),
            ["одиннадцатое"] = new(11, 1, false, true),
            ["одиннадцатый"] = new(11, 1, false, true),
            ["одиннадцатая"] = new(11, 1, false, true),
            ["одиннадцатого"] = new(11, 1, false, true),
            ["одиннадцатой"] = new(11, 1, false, true),
            ["одиннадцатом"] = new(11, 1, false, true),
            ["двенадцать"] = new(12, 1, false, true),
            ["двенадцатью"] = new(12, 1, false, true),
            ["двенадцати"] = new(12, 1, false, true),
            ["двенадцатое"] = new(12, 1, false, true),
            ["двенадцатый"] = new(12, 1, false, true),
            ["двенадцатая"] = new(12, 1, false, true),
            ["двенадцатого"] = new(12, 1, false, true),
            ["двенадцатой"] = new(12, 1, false, true),
            ["двенадцатом"] = new(12, 1, false, true),
            ["тринадцать"] = new(13, 1, false, true),
            ["тринадцатью"] = new(13, 1, false, true),
            ["тринадцати"] = new(13, 1, false, true),
            ["тринадцатое"] = new(13, 1, false, true),
            ["тринадцатый"] = new(13, 1, false, true),
            ["тринадцатая"] = new(13, 1, false, true),
            ["тринадцатого"] = new(13, 1, false, true),
            ["тринадцатой"] = new(13, 1, false, true),
            ["тринадцатом"] = new(13, 1, false, true),
            ["четырнадцать"] = new(14, 1, false, true),
            ["четырнадцатью"] = new(14, 1, false, true),
            ["четырнадцати"] = new(14, 1, false, true),
            ["четырнадцатое"] = new(14, 1, false, true),
            ["четырнадцатый"] = new(14, 1, false, true),
            ["четырнадцатая"] = new(14, 1, false, true),
            ["четырнадцатого"] = new(14, 1, false, true),
            ["четырнадцатой"] = new(14, 1, false, true),
            ["четырнадцатом"] = new(14, 1, false, true),
            ["пятнадцать"] = new(15, 1, false, true),
            ["пятнадцатью"] = new(15, 1, false, true),
            ["пятнадцати"] = new(15, 1, false, true),
            ["пятнадцатое"] = new(15, 1, false, true),
            ["пятнадцатый"] = new(15, 1, false, true),
            ["пятнадцатая"] = new(15, 1, false, true),
            ["пятнадцатого"] = new(15, 1, false, true),
            ["пятнадцатой"] = new(15, 1, false, true),
            ["пятнадцатом"] = new(15, 1, false, true),
            ["шестнадцать"] = new(16, 1, false, true),
            ["шестнадцатью"] = new(16, 1, false, true),
            ["шестнадцати"] = new(16, 1, false, true),
            ["шестнадцатое"] = new(16, 1, false, true),
            ["шестнадцатый"] = new(16, 1, false, true),
            ["шестнадцатая"] = new(16, 1, false, true),
            ["шестнадцатого"] = new(16, 1, false, true),
            ["шестнадцатой"] = new(16, 1, false, true),
            ["шестнадцатом"] = new(16, 1, false, true),
            ["семнадцать"] = new(17, 1, false, true),
            ["семнадцатью"] = new(17, 1, false, true),
            ["семнадцати"] = new(17, 1, false, true),
            ["семнадцатое"] = new(17, 1, false, true),
            ["семнадцатый"] = new(17, 1, false, true),
            ["семнадцатая"] = new(17, 1, false, true),
            ["семнадцатого"] = new(17, 1, false, true),
            ["семнадцатой"] = new(17, 1, false, true),
            ["семнадцатом"] = new(17, 1, false, true),
            ["восемнадцать"] = new(18, 1, false, true),
            ["восемнадцатью"] = new(18, 1, false, true),
            ["восемнадцати"] = new(18, 1, false, true),
            ["восемнадцатое"] = new(18, 1, false, true),
            ["восемнадцатый"] = new(18, 1, false, true),
            ["восемнадцатая"] = new(18, 1, false, true),
            ["восемнадцатого"] = new(18, 1, false, true),
            ["восемнадцатой"] = new(18, 1, false, true),
            ["восемнадцатом"] = new(18, 1, false, true),
            ["девятнадцать"] = new(19, 1, false, true),
            ["девятнадцатью"] = new(19, 1, false, true),
            ["девятнадцати"] = new(19, 1, false, true),
            ["девятнадцатое"] = new(19, 1, false, true),
            ["девятнадцатый"] = new(19, 1, false, true),
            ["девятнадцатая"] = new(19, 1, false, true),
            ["девятнадцатого"] = new(19, 1, false, true),
            ["девятнадцатой"] = new(19, 1, false, true),
            ["девятнадцатом"] = new(19, 1, false, true),
            ["двадцать"] = new(20, 2),
            ["двадцатью"] = new(20, 2),
            ["двадцати"] = new(20, 2),
            ["двадцатое"] = new(20, 2),
            ["двадцатый"] = new(20, 2),
            ["двадцатая"] = new(20, 2),
            ["двадцатого"] = new(20, 2),
            ["двадцатой"] = new(20, 2),
            ["двадцатом"] = new(20, 2),
            ["тридцать"] = new(30, 2),
            ["тридцатью"] = new(30, 2),
            ["тридцати"] = new(30, 2),
            ["тридцатое"] = new(30, 2),
            ["тридцатый"] = new(30, 2),
            ["тридцатая"] = new(30, 2),
            ["тридцатого"] = new(30, 2),
            ["тридцатой"] = new(30, 2),
            ["тридцатом"] = new(30, 2),
            ["сорок"] = new(40, 2),
            ["сорока"] = new(40, 2),
            ["сороковое"] = new(40, 2),
            ["сороковой"] = new(40, 2),
            ["сороковая"] = new(40, 2),
            ["сорокового"] = new(40, 2),
            ["сороковом"] = new(40, 2),
            ["пятьдесят"] = new(50, 2),
            ["пятидесяти"] = new(50, 2),
            ["пятьюдесятью"] = new(50, 2),
            ["пятидесятое"] = new(50, 2),
            ["пятидесятый"] = new(50, 2),
            ["пятидесятая"] = new(50, 2),
            ["пятидесятого"] = new(50, 2),
            ["пятидесятой"] = new(50, 2),
            ["пятидесятом"] = new(50, 2),
            ["шестьдесят"] = new(60, 2),
            ["шестидесяти"] = new(60, 2),
            ["шестьюдесятью"] = new(60, 2),
            ["шестидесятое"] = new(60, 2),
            ["шестидесятый"] = new(60, 2),
            ["шестидесятая"] = new(60, 2),
            ["шестидесятого"] = new(60, 2),
            ["шестидесятой"] = new(60, 2),
            ["шестидесятом"] = new(60, 2),
            ["семьдесят"] = new(70, 2),
            ["семидесяти"] = new(70, 2),
            ["семьюдесятью"] = new(70, 2),
            ["семидесятое"] = new(70, 2),
            ["семидесятый"] = new(70, 2),
            ["семидесятая"] = new(70, 2),
            ["семидесятого"] = new(70, 2),
            ["семидесятой"] = new(70, 2),
            ["семидесятом"] = new(70, 2),
            ["восемьдесят"] = new(80, 2),
            ["восьмидесяти"] = new(80, 2),
            ["восемьюдесятью"] = new(80, 2),
            ["восьмидесятое"] = new(80, 2),
            ["восьмидесятый"] = new(80, 2),
            ["восьмидесятая"] = new(80, 2),
            ["восьмидесятого"] = new(80, 2),
            ["восьмидесятой"] = new(80, 2),
            ["восьмидесятом"] = new(80, 2),
            ["девяносто"] = new(90, 2),
            ["девяноста"] = new(90, 2),
            ["девяностое"] = new(90, 2),
            ["девяностый"] = new(90, 2),
            ["девяностая"] = new(90, 2),
            ["девяностого"] = new(90, 2),
            ["девяностой"] = new(90, 2),
            ["девяностом"] = new(90, 2),
            ["сто"] = new(100, 3),
            ["ста"] = new(100, 3),
            ["сотое"] = new(100, 3),
            ["сотый"] = new(100, 3),
            ["сотого"] = new(100, 3),
            ["сотой"] = new(100, 3),
            ["сотом"] = new(100, 3),
            ["двести"] = new(200, 3),
            ["двухсот"] = new(200, 3),
            ["двумстам"] = new(200, 3),
            ["двухстах"] = new(200, 3),
            ["двустам"] = new(200, 3),
            ["двухсотый"] = new(200, 3),
            ["двухсотая"] = new(200, 3),
            ["двухсотого"] = new(200, 3),
            ["двухсотой"] = new(200, 3),
            ["двухсотом"] = new(200, 3),
            ["триста"] = new(300, 3),
            ["трехсот"] = new(300, 3),
            ["тремстам"] = new(300, 3),
            ["трехстах"] = new(300, 3),
            ["трёхстах"] = new(300, 3),
            ["трехсотое"] = new(300, 3),
            ["трехсотый"] = new(300, 3),
            ["трехсотая"] = new(300, 3),
            ["трехсотого"] = new(300, 3),
            ["трехсотой"] = new(300, 3),
            ["трехсотом"] = new(300, 3),
            ["трёхсот"] = new(300, 3),
            ["трёмстам"] = new(300, 3),
            ["трёхсотое"] = new(300, 3),
            ["трёхсотый"] = new(300, 3),
            ["трёхсотая"] = new(300, 3),
            ["трёхсотого"] = new(300, 3),
            ["трёхсотой"] = new(300, 3),
            ["трёхсотом"] = new(300, 3),
            ["четыреста"] = new(400, 3),
            ["четырехсот"] = new(400, 3),
            ["четыремстам"] = new(400, 3),
            ["четырехстах"] = new(400, 3),
            ["четырёхстах"] = new(400, 3),
            ["четырехсотое"] = new(400, 3),
            ["четырехсотый"] = new(400, 3),
            ["четырехсотая"] = new(400, 3),
            ["четырехсотого"] = new(400, 3),
            ["четырехсотой"] = new(400, 3),
            ["четырехсотом"] = new(400, 3),
            ["четырёхсот"] = new(400, 3),
            ["четырёмстам"] = new(400, 3),
            ["четырёхсотое"] = new(400, 3),
            ["четырёхсотый"] = new(400, 3),
            ["четырёхсотая"] = new(400, 3),
            ["четырёхсотого"] = new(400, 3),
            ["четырёхсотой"] = new(400, 3),
            ["четырёхсотом"] = new(400, 3),
            ["пятьсот"] = new(500, 3),
            ["пятистах"] = new(500, 3),
            ["пятисот"] = new(500, 3),
            ["пятистам"] = new(500, 3),
            ["пятьсотое"] = new(500, 3),
            ["пятьсотый"] = new(500, 3),
            ["пятьсотая"] = new(500, 3),
            ["пятьсотого"] = new(500, 3),
            ["пятьсотой"] = new(500, 3),
            ["пятьсотом"] = new(500, 3),
            ["шестьсот"] = new(600, 3),
            ["шестистах"] = new(600, 3),
            ["шестисот"] = new(600, 3),
            ["шестистам"] = new(600, 3),
            ["шестисотое"] = new(600, 3),
            ["шестисотый"] = new(600, 3),
            ["шестисотая"] = new(600, 3),
            ["шестисотого"] = new(600, 3),
            ["шестисотой"] = new(600, 3),
            ["шестисотом"] = new(600, 3),
            ["семьсот"] = new(700, 3),
            ["семистах"] = new(700, 3),
            ["семисот"] = new(700, 3),
            ["семистам"] = new(700, 3),
            ["семисотое"] = new(700, 3),
            ["семисотый"] = new(700, 3),
            ["семисотая"] = new(700, 3),
            ["семисотого"] = new(700, 3),
            ["семисотой"] = new(700, 3),
            ["семисотом"] = new(700, 3),
            ["восемьсот"] = new(800, 3),
            ["восьмистах"] = new(800, 3),
            ["восьмисот"] = new(800, 3),
            ["восьмистам"] = new(800, 3),
            ["восьмисотое"] = new(800, 3),
            ["восьмисотый"] = new(800, 3),
            ["восьмисотая"] = new(800, 3),
            ["восьмисотого"] = new(800, 3),
            ["восьмисотой"] = new(800, 3),
            ["восьмисотом"] = new(800, 3),
            ["девятьсот"] = new(900, 3),
            ["девятистах"] = new(900, 3),
            ["девятисот"] = new(900, 3),
            ["девятистам"] = new(900, 3),
            ["девятьсотое"] = new(900, 3),
            ["девятьсотый"] = new(900, 3),
            ["девятьсотая"] = new(900, 3),
            ["девятьсотого"] = new(900, 3),
            ["девятьсотой"] = new(900, 3),
            ["девятьсотом"] = new(900, 3),
            ["тысяч"] = new(1000, 4, true),
            ["тысяча"] = new(1000, 4, true),
            ["тысячи"] = new(1000, 4, true),
            ["тысячном"] = new(1000, 4, true),
            ["миллион"] = new(1000000, 5, true),
            ["миллиона"] = new(1000000, 5, true),
            ["миллионов"] = new(1000000, 5, true),
            ["миллионом"] = new(1000000, 5, true),
            ["миллиард"] = new(1000000000, 6, true),
            ["миллиарда"] = new(1000000000, 6, true),
            ["миллиардов"] = new(1000000000, 6, true),
            ["миллиардном"] = new(1000000000, 6, true),
            ["триллион"] = new(1000000000000, 7, true),
            ["триллиона"] = new(1000000000000, 7, true),
            ["триллионов"] = new(1000000000000, 7, true),
            ["триллионом"] = new(1000000000000, 7, true),
        };
    }

    /// <summary>
    /// Levels here are 0 or negative and fall as the fraction shrinks, so a fraction can follow a
    /// whole part or a larger fraction within one number. The "целых" forms multiply by 1, keeping
    /// the whole part as it is.
    /// </summary>
    private static Dictionary<string, Numeral> LoadFractions()
    {
        return new Dictionary<string, Numeral>
        {
            ["целых"] = new(1, 0, true),
            ["целым"] = new(1, 0, true),
            ["целой"] = new(1, 0, true),
            ["целая"] = new(1, 0, true),
            ["точка"] = new(0.1, 0, true),
            ["запятая"] = new(1, 0, true),
            ["десятых"] = new(0.1, -1, true),
            ["десятым"] = new(0.1, -1, true),
            ["десятая"] = new(0.1, -1, true),
            ["сотых"] = new(0.01, -3, true),
            ["сотым"] = new(0.01, -3, true),
            ["сотая"] = new(0.01, -3, true),
            ["тысячных"] = new(0.001, -4, true),
            ["тысячным"] = new(0.001, -4, true),
            ["тысячная"] = new(0.001, -4, true),
            ["десятитысячных"] = new(0.0001, -5, true),
            ["десятитысячная"] = new(0.0001, -5, true),
        };
    }

    /// <summary>
    /// Used by the minus rule so that a line with no digits keeps its "минус" word.
    /// </summary>
    private static readonly Regex HasDigit = new(@"\d", RegexOptions.Compiled);
    private static readonly Regex MinusRe = new(@"минус\s+", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex PointComma = new(@"(\d+) (?:точка|запятая) (\d+)", RegexOptions.Compiled);
    /// <summary>
    /// The word boundary makes the pattern take every digit after "0.", so "5 и 0.25" becomes
    /// "5.25" rather than a partial merge.
    /// </summary>
    private static readonly Regex AndZeroFrac = new(@"(\d+) и 0\.(\d+)\b", RegexOptions.Compiled);
    /// <summary>
    /// Covers genitive and plural forms of the fraction words left as text between a digit group
    /// and the line's remainder.
    /// </summary>
    private static readonly Regex AndFrac = new(@"(\d+) и (\d+) (десятых|десятые|сотых|сотые|тысячных|тысячные|десятитысячных|десятитысячные)\b", RegexOptions.Compiled);
}
}
