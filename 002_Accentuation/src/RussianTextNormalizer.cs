/*
 * Rewrites text into a spoken word form. NormalizeText optionally splits the input on
 * SegmentSplitPattern and hands each text segment to NormalizeCore. NormalizeCore runs a fixed
 * chain of regex rewrites, then phrase lookup through the injected PhraseDictionary, letter
 * spelling and TextCleaner.Clean, and ends with ConvertNumbersToWords. Number conversion is a
 * series of passes (times, time ranges, hours, dates, counts, number-plus-unit, word-plus-unit,
 * count-plus-unit, single units, remaining numbers), each working on the previous pass's output.
 * Agreement comes from shared static tables: Pluralize picks one of three forms, CaseForms maps
 * words to inflected forms after certain prepositions, and ApplyGender swaps in feminine words.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Runtime.CompilerServices;
using Localization;

namespace Accentuation
{
    /// <summary>
    /// The phrase dictionary is the only instance member, so the static helpers
    /// (CollapseWhitespace, EscapeRegexSpecials, TransliterateLatinWords, SpellOutLetterRuns,
    /// ConvertNumbersToWords) work without an instance, and all tables are only read after the
    /// static constructor.
    /// </summary>
    public sealed class RussianTextNormalizer
    {
        /// <summary>
        /// Read only by ReplacePhrases; the constructor stores it without a null check, so a null
        /// value fails only once phrase replacement meets a non-empty part.
        /// </summary>
        private readonly PhraseDictionary phraseDictionary;
        /// <summary>
        /// Applied in NormalizeCore right after EscapeRegexSpecials, so it sees text in which the
        /// special characters already carry a backslash.
        /// </summary>
        private static readonly Regex CleanupPattern = new Regex(StringTable.GetString184(), RegexOptions.Compiled);
        /// <summary>
        /// Public; NormalizeText uses it both for the IsMatch test and for Regex.Split, which
        /// places captured separator text at odd indexes when the pattern has one capture group.
        /// </summary>
        public static readonly Regex SegmentSplitPattern = new Regex(StringTable.GetString185(), RegexOptions.Compiled);
        /// <summary>
        /// Each match goes whole to SpellAbbreviation through TransliterateLatinWords.
        /// </summary>
        private static readonly Regex AbbreviationPattern = new Regex(StringTable.GetString186(), RegexOptions.Compiled);
        /// <summary>
        /// Groups 1 and 2 go to int.Parse as hours and minutes, so they must be digit strings or
        /// the parse throws.
        /// </summary>
        private static readonly Regex TimePattern = new Regex(StringTable.GetString187(), RegexOptions.Compiled);
        /// <summary>
        /// Needs four digit groups in this order: start hours, start minutes, end hours, end
        /// minutes.
        /// </summary>
        private static readonly Regex TimeRangePattern = new Regex(StringTable.GetString188(), RegexOptions.Compiled);
        /// <summary>
        /// Group 1 is the hour count passed to int.Parse.
        /// </summary>
        private static readonly Regex HoursPattern = new Regex(StringTable.GetString189(), RegexOptions.Compiled);
        /// <summary>
        /// Group 1 is the day, group 2 the month and optional group 3 the year; a day outside 1–31
        /// or a month outside 1–12 leaves the match untouched.
        /// </summary>
        private static readonly Regex DatePattern = new Regex(StringTable.GetString190(), RegexOptions.Compiled);
        /// <summary>
        /// Group 1 is a number whose separators equal to the string in the local `space` are
        /// removed before the count and unit passes run.
        /// </summary>
        private static readonly Regex SpacedNumberPattern = new Regex(StringTable.GetString191(), RegexOptions.Compiled);
        /// <summary>
        /// Group 1 is the count; the rest of the match is replaced by a form from the last
        /// UnitForms entry chosen by Pluralize.
        /// </summary>
        private static readonly Regex CountPattern = new Regex(StringTable.GetString192(), RegexOptions.Compiled);
        /// <summary>
        /// Claims whatever digits the earlier passes left; each match is spelled in the last pass
        /// of ConvertNumbersToWords.
        /// </summary>
        private static readonly Regex NumberPattern = new Regex(StringTable.GetString193(), RegexOptions.Compiled);
        /// <summary>
        /// Searched from the position right after a number; only a match that starts exactly there
        /// counts as a year suffix.
        /// </summary>
        private static readonly Regex YearSuffixPattern = new Regex(StringTable.GetString194(), RegexOptions.Compiled);
        /// <summary>
        /// Tested against all text before a time range or hour match to decide whether a
        /// preposition is already present.
        /// </summary>
        private static readonly Regex PrepositionPattern = new Regex(StringTable.GetString195(), RegexOptions.Compiled);
        /// <summary>
        /// Group 1, lowercased, is compared with DatePrepositions to choose the case of the day.
        /// </summary>
        private static readonly Regex DatePrefixPattern = new Regex(StringTable.GetString196(), RegexOptions.Compiled);
        /// <summary>
        /// Applied to the text before a match; group 1, lowercased, is the word looked up in the
        /// preposition sets.
        /// </summary>
        private static readonly Regex PrecedingWordPattern = new Regex(StringTable.GetString197(), RegexOptions.Compiled);
        private static readonly Regex WhitespacePattern = new Regex(StringTable.GetString198(), RegexOptions.Compiled);
        /// <summary>
        /// Group 1 is the ending that both NumberToOrdinal overloads compare with GetString499.
        /// </summary>
        private static readonly Regex OrdinalEndingPattern = new Regex(StringTable.GetString199(), RegexOptions.Compiled);
        /// <summary>
        /// Rewrites spelled minutes when the minute count ends in 1 but not 11.
        /// </summary>
        private static readonly Regex OnePattern = new Regex(StringTable.GetString200(), RegexOptions.Compiled);
        /// <summary>
        /// Word-to-word inflection table read through GetValueOrDefault, so an absent word passes
        /// through unchanged. Its keys include every cardinal word of NumberWordValues; for the
        /// unit triples 175/176/177, 178/179/180 and 181/182/183 each form maps to the next slot
        /// and the last to itself, so one lookup moves One to Few and Few to Many. Several entries
        /// map a word to itself.
        /// </summary>
        private static readonly Dictionary<string, string> CaseForms = new Dictionary<string, string>
        {
            [StringTable.GetString136()] = StringTable.GetString201(),
            [StringTable.GetString137()] = StringTable.GetString202(),
            [StringTable.GetString138()] = StringTable.GetString203(),
            [StringTable.GetString139()] = StringTable.GetString204(),
            [StringTable.GetString140()] = StringTable.GetString204(),
            [StringTable.GetString141()] = StringTable.GetString205(),
            [StringTable.GetString142()] = StringTable.GetString206(),
            [StringTable.GetString143()] = StringTable.GetString207(),
            [StringTable.GetString144()] = StringTable.GetString208(),
            [StringTable.GetString145()] = StringTable.GetString209(),
            [StringTable.GetString146()] = StringTable.GetString210(),
            [StringTable.GetString147()] = StringTable.GetString211(),
            [StringTable.GetString148()] = StringTable.GetString212(),
            [StringTable.GetString149()] = StringTable.GetString213(),
            [StringTable.GetString150()] = StringTable.GetString214(),
            [StringTable.GetString151()] = StringTable.GetString215(),
            [StringTable.GetString152()] = StringTable.GetString216(),
            [StringTable.GetString153()] = StringTable.GetString217(),
            [StringTable.GetString154()] = StringTable.GetString218(),
            [StringTable.GetString155()] = StringTable.GetString219(),
            [StringTable.GetString156()] = StringTable.GetString220(),
            [StringTable.GetString157()] = StringTable.GetString221(),
            [StringTable.GetString158()] = StringTable.GetString222(),
            [StringTable.GetString159()] = StringTable.GetString223(),
            [StringTable.GetString160()] = StringTable.GetString224(),
            [StringTable.GetString161()] = StringTable.GetString225(),
            [StringTable.GetString162()] = StringTable.GetString226(),
            [StringTable.GetString163()] = StringTable.GetString227(),
            [StringTable.GetString164()] = StringTable.GetString228(),
            [StringTable.GetString165()] = StringTable.GetString229(),
            [StringTable.GetString166()] = StringTable.GetString230(),
            [StringTable.GetString167()] = StringTable.GetString231(),
            [StringTable.GetString168()] = StringTable.GetString232(),
            [StringTable.GetString169()] = StringTable.GetString233(),
            [StringTable.GetString170()] = StringTable.GetString234(),
            [StringTable.GetString171()] = StringTable.GetString235(),
            [StringTable.GetString172()] = StringTable.GetString236(),
            [StringTable.GetString173()] = StringTable.GetString237(),
            [StringTable.GetString174()] = StringTable.GetString238(),
            [StringTable.GetString175()] = StringTable.GetString176(),
            [StringTable.GetString176()] = StringTable.GetString177(),
            [StringTable.GetString177()] = StringTable.GetString177(),
            [StringTable.GetString178()] = StringTable.GetString179(),
            [StringTable.GetString179()] = StringTable.GetString180(),
            [StringTable.GetString180()] = StringTable.GetString180(),
            [StringTable.GetString181()] = StringTable.GetString182(),
            [StringTable.GetString182()] = StringTable.GetString183(),
            [StringTable.GetString183()] = StringTable.GetString183(),
            [StringTable.GetString120()] = StringTable.GetString120(),
            [StringTable.GetString129()] = StringTable.GetString129(),
            [StringTable.GetString123()] = StringTable.GetString123(),
            [StringTable.GetString125()] = StringTable.GetString125(),
            [StringTable.GetString128()] = StringTable.GetString239(),
            [StringTable.GetString122()] = StringTable.GetString240(),
            [StringTable.GetString124()] = StringTable.GetString241(),
            [StringTable.GetString126()] = StringTable.GetString242(),
            [StringTable.GetString243()] = StringTable.GetString244(),
            [StringTable.GetString245()] = StringTable.GetString244(),
            [StringTable.GetString127()] = StringTable.GetString127()
        };
        /// <summary>
        /// After one of these words the last number pass runs each spelled word through CaseForms;
        /// InflectingPrepositions adds one more word for the count and unit passes.
        /// </summary>
        private static readonly HashSet<string> CasePrepositions = new HashSet<string>
        {
            StringTable.GetString246(),
            StringTable.GetString247(),
            StringTable.GetString248(),
            StringTable.GetString249(),
            StringTable.GetString250(),
            StringTable.GetString251(),
            StringTable.GetString252(),
            StringTable.GetString253()
        };
        /// <summary>
        /// Each entry holds a unit's three forms, chosen by Pluralize, and its gender; only 'f'
        /// changes number words, through ApplyGender or the feminine checks of the word-number
        /// pass. The static constructor builds UnitFormsByWord and the three unit regexes from
        /// these strings.
        /// </summary>
        private static readonly (string One, string Few, string Many, char Gender)[] UnitForms = new[]
        {
            (StringTable.GetString254(), StringTable.GetString255(), StringTable.GetString256(), 'm'),
            (StringTable.GetString257(), StringTable.GetString258(), StringTable.GetString259(), 'm'),
            (StringTable.GetString260(), StringTable.GetString261(), StringTable.GetString262(), 'm'),
            (StringTable.GetString263(), StringTable.GetString264(), StringTable.GetString265(), 'm'),
            (StringTable.GetString266(), StringTable.GetString267(), StringTable.GetString268(), 'm'),
            (StringTable.GetString269(), StringTable.GetString270(), StringTable.GetString271(), 'm'),
            (StringTable.GetString272(), StringTable.GetString273(), StringTable.GetString274(), 'm'),
            (StringTable.GetString275(), StringTable.GetString276(), StringTable.GetString277(), 'm'),
            (StringTable.GetString278(), StringTable.GetString279(), StringTable.GetString280(), 'm'),
            (StringTable.GetString281(), StringTable.GetString282(), StringTable.GetString283(), 'm'),
            (StringTable.GetString130(), StringTable.GetString131(), StringTable.GetString132(), 'm'),
            (StringTable.GetString133(), StringTable.GetString134(), StringTable.GetString135(), 'f'),
            (StringTable.GetString284(), StringTable.GetString285(), StringTable.GetString286(), 'f'),
            (StringTable.GetString287(), StringTable.GetString288(), StringTable.GetString289(), 'f'),
            (StringTable.GetString290(), StringTable.GetString291(), StringTable.GetString292(), 'f'),
            (StringTable.GetString293(), StringTable.GetString294(), StringTable.GetString295(), 'f'),
            (StringTable.GetString175(), StringTable.GetString176(), StringTable.GetString177(), 'f'),
            (StringTable.GetString178(), StringTable.GetString179(), StringTable.GetString180(), 'm'),
            (StringTable.GetString181(), StringTable.GetString182(), StringTable.GetString183(), 'm'),
            (StringTable.GetString296(), StringTable.GetString297(), StringTable.GetString298(), 'm'),
            (StringTable.GetString299(), StringTable.GetString300(), StringTable.GetString301(), 'm')
        };
        /// <summary>
        /// Maps every form of every UnitForms entry to its whole tuple, so a matched unit word in
        /// any form yields all three forms; a word shared by two entries maps to the later one.
        /// </summary>
        private static readonly Dictionary<string, (string One, string Few, string Many, char Gender)> UnitFormsByWord;
        /// <summary>
        /// Built in the static constructor around the unit-word alternation; group 1 holds the
        /// digits and group 2 the unit word.
        /// </summary>
        private static readonly Regex NumberUnitPattern;
        /// <summary>
        /// Built in the static constructor; group 1 is the count word and group 2 the unit word.
        /// </summary>
        private static readonly Regex CountUnitPattern;
        /// <summary>
        /// Built in the static constructor; group 1 is a number word, group 2 the text kept between
        /// it and the unit, and group 3 the unit word.
        /// </summary>
        private static readonly Regex WordNumberUnitPattern;
        /// <summary>
        /// Numeric value of each single number word, looked up with the lowercased word in the
        /// word-number-unit pass; a word missing here makes that pass skip the match.
        /// </summary>
        private static readonly Dictionary<string, (int Value, char Gender)> NumberWordValues = new Dictionary<string, (int, char)>
        {
            [StringTable.GetString137()] = (1, 'm'),
            [StringTable.GetString138()] = (1, 'f'),
            [StringTable.GetString302()] = (1, 'n'),
            [StringTable.GetString139()] = (2, 'm'),
            [StringTable.GetString140()] = (2, 'f'),
            [StringTable.GetString141()] = (3, '\0'),
            [StringTable.GetString142()] = (4, '\0'),
            [StringTable.GetString143()] = (5, '\0'),
            [StringTable.GetString144()] = (6, '\0'),
            [StringTable.GetString145()] = (7, '\0'),
            [StringTable.GetString146()] = (8, '\0'),
            [StringTable.GetString147()] = (9, '\0'),
            [StringTable.GetString148()] = (10, '\0'),
            [StringTable.GetString149()] = (11, '\0'),
            [StringTable.GetString150()] = (12, '\0'),
            [StringTable.GetString151()] = (13, '\0'),
            [StringTable.GetString152()] = (14, '\0'),
            [StringTable.GetString153()] = (15, '\0'),
            [StringTable.GetString154()] = (16, '\0'),
            [StringTable.GetString155()] = (17, '\0'),
            [StringTable.GetString156()] = (18, '\0'),
            [StringTable.GetString157()] = (19, '\0'),
            [StringTable.GetString158()] = (20, '\0'),
            [StringTable.GetString159()] = (30, '\0'),
            [StringTable.GetString160()] = (40, '\0'),
            [StringTable.GetString161()] = (50, '\0'),
            [StringTable.GetString162()] = (60, '\0'),
            [StringTable.GetString163()] = (70, '\0'),
            [StringTable.GetString164()] = (80, '\0'),
            [StringTable.GetString165()] = (90, '\0'),
            [StringTable.GetString166()] = (100, '\0'),
            [StringTable.GetString167()] = (200, '\0'),
            [StringTable.GetString168()] = (300, '\0'),
            [StringTable.GetString169()] = (400, '\0'),
            [StringTable.GetString170()] = (500, '\0'),
            [StringTable.GetString171()] = (600, '\0'),
            [StringTable.GetString172()] = (700, '\0'),
            [StringTable.GetString173()] = (800, '\0'),
            [StringTable.GetString174()] = (900, '\0')
        };
        /// <summary>
        /// CasePrepositions plus GetString354, with ordinal comparison; callers lowercase the word
        /// before the lookup.
        /// </summary>
        private static readonly HashSet<string> InflectingPrepositions;
        /// <summary>
        /// Applied first in NormalizeCore, in array order and without regard to case, before any
        /// other rewrite.
        /// </summary>
        private static readonly (Regex Pattern, string Replacement)[] Replacements =
        {
            (new Regex(StringTable.GetString303(), RegexOptions.IgnoreCase | RegexOptions.Compiled), StringTable.GetString304()),
            (new Regex(StringTable.GetString305(), RegexOptions.IgnoreCase | RegexOptions.Compiled), StringTable.GetString306()),
            (new Regex(StringTable.GetString307(), RegexOptions.IgnoreCase | RegexOptions.Compiled), StringTable.GetString308()),
            (new Regex(StringTable.GetString309(), RegexOptions.IgnoreCase | RegexOptions.Compiled), StringTable.GetString310()),
            (new Regex(StringTable.GetString311(), RegexOptions.IgnoreCase | RegexOptions.Compiled), StringTable.GetString312())
        };
        /// <summary>
        /// Runs right after dashes are unified, so its matches only ever meet plain hyphens.
        /// </summary>
        private static readonly Regex SymbolPattern = new Regex(StringTable.GetString313(), RegexOptions.Compiled);
        private const string NumberWordsAlternation = "один|одна|два|две|три|четыре|пять|шесть|семь|восемь|девять|десять|одиннадцать|двенадцать|тринадцать|четырнадцать|пятнадцать|шестнадцать|семнадцать|восемнадцать|девятнадцать|двадцать|тридцать|сорок|пятьдесят|шестьдесят|семьдесят|восемьдесят|девяносто|сто|двести|триста|четыреста|пятьсот|шестьсот|семьсот|восемьсот|девятьсот";
        /// <summary>
        /// Same replacement as SymbolPattern, but matched without regard to case.
        /// </summary>
        private static readonly Regex IgnoreCaseSymbolPattern = new Regex(StringTable.GetString314(), RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Unit names for ExpandUnitAbbreviations, keyed by the lowercased unit and tried before
        /// ExtraUnitNames.
        /// </summary>
        private static readonly Dictionary<string, string> UnitNames =
            new Dictionary<string, string>
            {
                [StringTable.GetString315()] = StringTable.GetString316(),
                [StringTable.GetString317()] = StringTable.GetString318(),
                [StringTable.GetString319()] = StringTable.GetString320()
            };
        /// <summary>
        /// Fallback for ExpandUnitAbbreviations read through the indexer, so a unit found in
        /// neither table throws KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, string> ExtraUnitNames =
            new Dictionary<string, string>
            {
                [StringTable.GetString321()] = StringTable.GetString322(),
                [StringTable.GetString323()] = StringTable.GetString324(),
                [StringTable.GetString325()] = StringTable.GetString326(),
                [StringTable.GetString327()] = StringTable.GetString328()
            };
        /// <summary>
        /// Group 1 is the number and group 2 the unit, which after lowercasing must be a key of
        /// UnitNames or ExtraUnitNames.
        /// </summary>
        private static readonly Regex UnitAbbreviationPattern = new Regex(StringTable.GetString329(), RegexOptions.Compiled);
        private static readonly Regex UnitSuffixPattern = new Regex(StringTable.GetString330(), RegexOptions.Compiled);
        /// <summary>
        /// The replacement depends only on whether the first matched character is upper case.
        /// </summary>
        private static readonly Regex CapitalizedPattern = new Regex(StringTable.GetString331(), RegexOptions.Compiled);
        private static readonly Regex EndingPattern = new Regex(StringTable.GetString332(), RegexOptions.Compiled);
        private static readonly Regex ProperNamePattern = new Regex(StringTable.GetString333(), RegexOptions.Compiled);
        /// <summary>
        /// Group 2 decides which of two unit words follows the kept group 1.
        /// </summary>
        private static readonly Regex GenderedFormPattern = new Regex(StringTable.GetString334(), RegexOptions.Compiled);
        /// <summary>
        /// Each match becomes one word, its form chosen by the preceding word.
        /// </summary>
        private static readonly Regex SingleUnitPattern = new Regex(StringTable.GetString335(), RegexOptions.Compiled);
        private static readonly Regex TrimPhrasePattern = new Regex(StringTable.GetString336(), RegexOptions.Compiled);
        /// <summary>
        /// Month words for the date pass, keyed 1–12; the month is range-checked before this table
        /// is indexed.
        /// </summary>
        private static readonly Dictionary<int, string> MonthNames = new Dictionary<int, string>
        {
            [1] = StringTable.GetString337(),
            [2] = StringTable.GetString338(),
            [3] = StringTable.GetString339(),
            [4] = StringTable.GetString340(),
            [5] = StringTable.GetString341(),
            [6] = StringTable.GetString342(),
            [7] = StringTable.GetString343(),
            [8] = StringTable.GetString344(),
            [9] = StringTable.GetString345(),
            [10] = StringTable.GetString346(),
            [11] = StringTable.GetString347(),
            [12] = StringTable.GetString348()
        };
        /// <summary>
        /// A preceding word found here gives the day the same case as having no preceding word at
        /// all; any other word selects the other case.
        /// </summary>
        private static readonly HashSet<string> DatePrepositions =
            new HashSet<string>
            {
                StringTable.GetString349(),
                StringTable.GetString350(),
                StringTable.GetString351(),
                StringTable.GetString352()
            };
        private static readonly HashSet<string> Prepositions =
            new HashSet<string>
            {
                StringTable.GetString253(),
                StringTable.GetString353(),
                StringTable.GetString354(),
                StringTable.GetString355(),
                StringTable.GetString356(),
                StringTable.GetString357(),
                StringTable.GetString358()
            };
        /// <summary>
        /// Digits 1–9 for NumberToRussian, used alone and after a compound ten.
        /// </summary>
        private static readonly Dictionary<int, string> Units =
            new Dictionary<int, string>
            {
                [1] = StringTable.GetString359(),
                [2] = StringTable.GetString360(),
                [3] = StringTable.GetString361(),
                [4] = StringTable.GetString362(),
                [5] = StringTable.GetString363(),
                [6] = StringTable.GetString364(),
                [7] = StringTable.GetString365(),
                [8] = StringTable.GetString366(),
                [9] = StringTable.GetString367()
            };
        /// <summary>
        /// Numbers 10–19, which NumberToRussian returns whole.
        /// </summary>
        private static readonly Dictionary<int, string> Teens =
            new Dictionary<int, string>
            {
                [10] = StringTable.GetString368(),
                [11] = StringTable.GetString369(),
                [12] = StringTable.GetString370(),
                [13] = StringTable.GetString371(),
                [14] = StringTable.GetString372(),
                [15] = StringTable.GetString373(),
                [16] = StringTable.GetString374(),
                [17] = StringTable.GetString375(),
                [18] = StringTable.GetString376(),
                [19] = StringTable.GetString377()
            };
        /// <summary>
        /// Tens used before a unit digit in NumberToRussian; 47 takes the entry for 40, then
        /// Units[7].
        /// </summary>
        private static readonly Dictionary<int, string> CompoundTens =
            new Dictionary<int, string>
            {
                [20] = StringTable.GetString158(),
                [30] = StringTable.GetString159(),
                [40] = StringTable.GetString160(),
                [50] = StringTable.GetString161(),
                [60] = StringTable.GetString162(),
                [70] = StringTable.GetString163(),
                [80] = StringTable.GetString164(),
                [90] = StringTable.GetString165()
            };
        /// <summary>
        /// Tens used alone when the unit digit is 0, as for 40.
        /// </summary>
        private static readonly Dictionary<int, string> RoundTens =
            new Dictionary<int, string>
            {
                [20] = StringTable.GetString378(),
                [30] = StringTable.GetString379(),
                [40] = StringTable.GetString380(),
                [50] = StringTable.GetString381(),
                [60] = StringTable.GetString382(),
                [70] = StringTable.GetString383(),
                [80] = StringTable.GetString384(),
                [90] = StringTable.GetString385()
            };
        /// <summary>
        /// Keyed by the hundreds digit; YearToRussian indexes it with century minus 10, so 1984
        /// uses key 9.
        /// </summary>
        private static readonly Dictionary<int, string> Hundreds =
            new Dictionary<int, string>
            {
                [1] = StringTable.GetString166(),
                [2] = StringTable.GetString167(),
                [3] = StringTable.GetString168(),
                [4] = StringTable.GetString169(),
                [5] = StringTable.GetString170(),
                [6] = StringTable.GetString171(),
                [7] = StringTable.GetString172(),
                [8] = StringTable.GetString173(),
                [9] = StringTable.GetString174()
            };
        /// <summary>
        /// Used only for years ending in 00; 1900 gives century 19 and key 9.
        /// </summary>
        private static readonly Dictionary<int, string> RoundHundreds =
            new Dictionary<int, string>
            {
                [1] = StringTable.GetString386(),
                [2] = StringTable.GetString387(),
                [3] = StringTable.GetString388(),
                [4] = StringTable.GetString389(),
                [5] = StringTable.GetString390(),
                [6] = StringTable.GetString391(),
                [7] = StringTable.GetString392(),
                [8] = StringTable.GetString393(),
                [9] = StringTable.GetString394()
            };
        private const string Vowels = "АЕЁИОУЫЭЮЯ";
        /// <summary>
        /// Each match is spelled letter by letter in SpellOutLetterRuns.
        /// </summary>
        private static readonly Regex LatinRunPattern = new Regex(StringTable.GetString395(), RegexOptions.Compiled);
        public RussianTextNormalizer(PhraseDictionary dictionary)
        {
            phraseDictionary = dictionary;
        }
        /// <summary>
        /// Runs after all static field initializers, so UnitForms and CasePrepositions are already
        /// filled when it reads them.
        /// </summary>
        static RussianTextNormalizer()
        {
            var formsByWord =
                new Dictionary<string, (string One, string Few, string Many, char Gender)>(
                    StringComparer.Ordinal);
            var words =
                new List<string>();
            foreach (var forms in UnitForms)
            {
                foreach (var word in new[]
                {
                    forms.One,
                    forms.Few,
                    forms.Many
                })
                {
                    // A word joins the alternation only on its first appearance, but the map entry
                    // is overwritten each time, so the later tuple wins.
                    if (! formsByWord.ContainsKey(word))
                    {
                        words.Add(word);
                    }

                    formsByWord[word] = forms;
                }
            }

            UnitFormsByWord = formsByWord;
            // Longest words first, because regex alternation takes the first alternative that
            // matches; a shorter form that is a prefix of a longer one would otherwise cut it off.
            var alternation =
                string.Join('|', words.OrderByDescending(word => word.Length));
            // All three patterns share the same trailing text and differ only in what comes before
            // the unit alternation.
            NumberUnitPattern = new Regex(StringTable.GetString396() + alternation + StringTable.GetString397(), RegexOptions.Compiled);
            CountUnitPattern = new Regex(StringTable.GetString398() + alternation + StringTable.GetString397(), RegexOptions.Compiled);
            WordNumberUnitPattern = new Regex(StringTable.GetString399() + alternation + StringTable.GetString397(), RegexOptions.Compiled);
            InflectingPrepositions = new HashSet<string>(CasePrepositions, System.StringComparer.Ordinal)
            {
                StringTable.GetString354()
            };
        }
        /// <summary>
        /// A non-null hasSegments skips the IsMatch scan, and false forces a single NormalizeCore
        /// call even when separators are present. When splitting, even indexes hold text and odd
        /// ones the captured separators, which are copied unchanged: parts [a, sep, b] give
        /// NormalizeCore(a) + sep + NormalizeCore(b).
        /// </summary>
        public string NormalizeText(string text, bool convertNumbers = true, bool replacePhrases = true, bool spellLetters = true, bool? hasSegments = null)
        {
            var split =
                hasSegments ?? SegmentSplitPattern.IsMatch(text);
            if (! split)
            {
                return NormalizeCore(text, convertNumbers, replacePhrases, spellLetters);
            }

            var parts =
                SegmentSplitPattern.Split(text);
            var builder =
                new StringBuilder();
            for (var index = 0; index < parts.Length; index++)
            {
                builder.Append(index % 2 == 0 ? NormalizeCore(parts[index], convertNumbers, replacePhrases, spellLetters) : parts[index]);
            }

            return builder.ToString();
        }
        /// <summary>
        /// Steps run in a fixed order, each on the previous output; number conversion comes last,
        /// so every earlier rewrite still sees digits. Each flag only drops its own step and leaves
        /// the rest in order.
        /// </summary>
        public string NormalizeCore(string text, bool convertNumbers, bool replacePhrases, bool spellLetters)
        {
            foreach (var replacement in Replacements)
            {
                text = replacement.Pattern.Replace(text, replacement.Replacement);
            }

            // Em dash, en dash and minus sign become '-' before the symbol patterns run, so those
            // patterns only need the hyphen.
            text = text.Replace('—', '-')
                .Replace('–', '-')
                .Replace('−', '-');
            text = SymbolPattern.Replace(text, StringTable.GetString400());
            text = IgnoreCaseSymbolPattern.Replace(text, StringTable.GetString400());
            // Special forms are expanded before unit abbreviations, so ExpandUnitAbbreviations
            // works on their output.
            text =
                ExpandSpecialForms(text);
            text = ExpandUnitAbbreviations(text);
            text =
                EscapeRegexSpecials(text);
            text =
                CleanupPattern.Replace(text, StringTable.GetString401());
            if (replacePhrases)
            {
                text =
                    ReplacePhrases(text);
            }

            if (spellLetters)
            {
                text =
                    SpellOutLetterRuns(text);
            }

            // Letter runs are spelled before this cleaning step and transliteration happens after
            // it, so only transliteration sees the cleaned text.
            text =
                TextCleaner.Clean(text);
            if (spellLetters)
            {
                text =
                    TransliterateLatinWords(text);
            }

            if (convertNumbers)
            {
                text =
                    ConvertNumbersToWords(text);
            }

            return text;
        }
        /// <summary>
        /// Each WhitespacePattern match is replaced by the same fallback string that unknown
        /// letters spell to.
        /// </summary>
        public static string CollapseWhitespace(string text)
        {
            return
                WhitespacePattern.Replace(text, StringTable.GetString22());
        }
        /// <summary>
        /// Puts a backslash before each character listed in the table string. Characters are
        /// handled one at a time in table order, so a backslash added in one iteration is escaped
        /// again if a later table character is the backslash itself.
        /// </summary>
        public static string EscapeRegexSpecials(string text)
        {
            var specials =
                StringTable.GetString402();
            for (var index = 0; index < specials.Length; index++)
            {
                var special =
                    specials[index];
                text =
                    text.Replace(special.ToString(), "\\" + special);
            }

            return text;
        }
        /// <summary>
        /// Splits with the pattern from GetString403 and replaces each non-empty part the
        /// dictionary knows as a whole. Parts are rejoined with no separator, so text the split
        /// consumes survives only if the pattern captures it.
        /// </summary>
        private string ReplacePhrases(string text)
        {
            var parts =
                System.Text.RegularExpressions.Regex.Split(text, StringTable.GetString403());
            for (var index = 0; index < parts.Length; index++)
            {
                var part =
                    parts[index];
                if (part.Length == 0)
                {
                    continue;
                }

                if (phraseDictionary.TryLookup(part, out var replacement))
                {
                    parts[index] =
                        replacement;
                }
            }

            return
                string.Concat(parts);
        }
        /// <summary>
        /// Runs after TextCleaner.Clean in NormalizeCore and passes every AbbreviationPattern match
        /// to SpellAbbreviation.
        /// </summary>
        public static string TransliterateLatinWords(string text)
        {
            return
                AbbreviationPattern.Replace(text, match => SpellAbbreviation(match.Value));
        }
        /// <summary>
        /// An all-upper-case run becomes its letters lowercased and joined by hyphens, so three
        /// letters give x-y-z. Any other run is spelled letter by letter, each letter's form
        /// depending on whether the next character is in the table string from GetString404. A
        /// lowercase letter matches no case in SpellCyrillicLetter and gets the fallback string.
        /// </summary>
        private static string SpellAbbreviation(string text)
        {
            if (text.All(char.IsUpper))
            {
                return
                    string.Join('-', text.Select(char.ToLowerInvariant));
            }

            var parts =
                new List<string>(text.Length);
            for (var index = 0; index < text.Length; index++)
            {
                // The vowel check looks at the next letter, so only the last letter of a run
                // always gets the form used when no vowel follows.
                var beforeVowel =
                    index + 1 < text.Length &&
                    StringTable.GetString404().Contains(text[index + 1]);
                parts.Add(SpellCyrillicLetter(text[index], beforeVowel));
            }

            return
                string.Concat(parts);
        }
        /// <summary>
        /// Vowels and Й, К, Х, Ш, Щ have one fixed name; the other sixteen consonants pick one of
        /// two names by beforeVowel. Any other character, including lowercase letters, gets the
        /// fallback string.
        /// </summary>
        private static string SpellCyrillicLetter(char letter, bool beforeVowel)
        {
            return letter switch
                   {
                       'А' => StringTable.GetString405(),
                       'Е' => StringTable.GetString406(),
                       'Ё' => StringTable.GetString407(),
                       'И' => StringTable.GetString408(),
                       'О' => StringTable.GetString409(),
                       'У' => StringTable.GetString410(),
                       'Ы' => StringTable.GetString411(),
                       'Э' => StringTable.GetString412(),
                       'Ю' => StringTable.GetString413(),
                       'Я' => StringTable.GetString414(),
                       'Й' => StringTable.GetString415(),
                       'К' => StringTable.GetString416(),
                       'Х' => StringTable.GetString417(),
                       'Ш' => StringTable.GetString418(),
                       'Щ' => StringTable.GetString419(),
                       'Л' => beforeVowel ? StringTable.GetString421() : StringTable.GetString420(),
                       'М' => beforeVowel ? StringTable.GetString423() : StringTable.GetString422(),
                       'Н' => beforeVowel ? StringTable.GetString425() : StringTable.GetString424(),
                       'Р' => beforeVowel ? StringTable.GetString427() : StringTable.GetString426(),
                       'С' => beforeVowel ? StringTable.GetString429() : StringTable.GetString428(),
                       'Ф' => beforeVowel ? StringTable.GetString431() : StringTable.GetString430(),
                       'Б' => beforeVowel ? StringTable.GetString433() : StringTable.GetString432(),
                       'В' => beforeVowel ? StringTable.GetString435() : StringTable.GetString434(),
                       'Г' => beforeVowel ? StringTable.GetString437() : StringTable.GetString436(),
                       'Д' => beforeVowel ? StringTable.GetString439() : StringTable.GetString438(),
                       'Ж' => beforeVowel ? StringTable.GetString441() : StringTable.GetString440(),
                       'З' => beforeVowel ? StringTable.GetString443() : StringTable.GetString442(),
                       'П' => beforeVowel ? StringTable.GetString445() : StringTable.GetString444(),
                       'Т' => beforeVowel ? StringTable.GetString447() : StringTable.GetString446(),
                       'Ц' => beforeVowel ? StringTable.GetString449() : StringTable.GetString448(),
                       'Ч' => beforeVowel ? StringTable.GetString451() : StringTable.GetString450(),
                       _ => StringTable.GetString22()
                   };
        }
        /// <summary>
        /// Each character of a match is spelled with SpellLatinLetter, and the names are joined
        /// with single spaces.
        /// </summary>
        public static string SpellOutLetterRuns(string text)
        {
            return
                LatinRunPattern.Replace(text,
                                        match =>
                                        {
                                            var letters =
                                                new List<string>(match.Value.Length);
                                            foreach (var letter in match.Value)
                                            {
                                                letters.Add(SpellLatinLetter(letter));
                                            }

                                            return string.Join(' ', letters);
                                        });
        }
        /// <summary>
        /// Only upper-case A–Z have names; any other character maps to the fallback string.
        /// </summary>
        private static string SpellLatinLetter(char letter)
        {
            return letter switch
                   {
                       'A' => StringTable.GetString452(),
                       'B' => StringTable.GetString453(),
                       'C' => StringTable.GetString454(),
                       'D' => StringTable.GetString455(),
                       'E' => StringTable.GetString456(),
                       'F' => StringTable.GetString457(),
                       'G' => StringTable.GetString458(),
                       'H' => StringTable.GetString459(),
                       'I' => StringTable.GetString460(),
                       'J' => StringTable.GetString461(),
                       'K' => StringTable.GetString462(),
                       'L' => StringTable.GetString463(),
                       'M' => StringTable.GetString464(),
                       'N' => StringTable.GetString465(),
                       'O' => StringTable.GetString466(),
                       'P' => StringTable.GetString467(),
                       'Q' => StringTable.GetString468(),
                       'R' => StringTable.GetString469(),
                       'S' => StringTable.GetString470(),
                       'T' => StringTable.GetString471(),
                       'U' => StringTable.GetString472(),
                       'V' => StringTable.GetString473(),
                       'W' => StringTable.GetString474(),
                       'X' => StringTable.GetString475(),
                       'Y' => StringTable.GetString476(),
                       'Z' => StringTable.GetString477(),
                       var _ => StringTable.GetString22()
                   };
        }
        /// <summary>
        /// Keeps the number, adds the string from GetString104, then the unit name; a unit in
        /// neither table throws KeyNotFoundException.
        /// </summary>
        private static string ExpandUnitAbbreviations(string text)
        {
            return
                UnitAbbreviationPattern.Replace(text,
                                                match =>
                                                {
                                                    var number = match.Groups[1].Value;
                                                    var unit = match.Groups[2].Value.ToLowerInvariant();
                                                    return number + StringTable.GetString104() +
                                                           (UnitNames.TryGetValue(unit, out var name) ? name : ExtraUnitNames[unit]);
                                                });
        }
        /// <summary>
        /// Six passes in fixed order, each on the output of the one before; most keep group 1
        /// without its trailing whitespace and append a fixed text.
        /// </summary>
        private static string ExpandSpecialForms(string text)
        {
            text =
                UnitSuffixPattern.Replace(text, match => match.Groups[1].Value.TrimEnd() + StringTable.GetString641());
            text =
                CapitalizedPattern.Replace(text, match => char.IsUpper(match.Value[0]) ? StringTable.GetString643() : StringTable.GetString642());
            text =
                ProperNamePattern.Replace(text, match => match.Groups[1].Value.TrimEnd() + StringTable.GetString644());
            // Group 2 equal to GetString645 selects the One form at GetString257; anything else
            // selects the one at GetString275.
            text =
                GenderedFormPattern.Replace(text,
                                            match => match.Groups[1].Value.TrimEnd() + StringTable.GetString104() +
                                                     (match.Groups[2].Value == StringTable.GetString645() ? StringTable.GetString257() : StringTable.GetString275()));
            text =
                TrimPhrasePattern.Replace(text, match => match.Groups[1].Value.TrimEnd() + StringTable.GetString646());
            return
                EndingPattern.Replace(text,
                                      match => match.Groups[1].Value.TrimEnd() + StringTable.GetString104() +
                                               (match.Groups[2].Value == StringTable.GetString645() ? StringTable.GetString257() : StringTable.GetString275()));
        }
        /// <summary>
        /// Only feminine units change anything. The last word, if it is the masculine one or two
        /// from NumberWordValues, becomes the matching feminine word; for a spelled 21 only the
        /// final word changes.
        /// </summary>
        private static string ApplyGender(string words, char gender)
        {
            if (gender != 'f')
            {
                return words;
            }

            var parts =
                words.Split(' ');
            if (parts.Length != 0 && (parts[^1] == StringTable.GetString137() || parts[^1] == StringTable.GetString139()))
            {
                parts[^1] =
                    parts[^1] == StringTable.GetString137() ? StringTable.GetString138() : StringTable.GetString140();
            }

            return
                string.Join(' ', parts);
        }
        /// <summary>
        /// Each pass first collects its matches, then rewrites them from last to first, so the
        /// indexes of earlier matches stay valid while replacements change the text length. Each
        /// pass works on the previous result, so a number spelled by one pass is no longer digits
        /// for the next.
        /// </summary>
        public static string ConvertNumbersToWords(string text)
        {
            var space =
                StringTable.GetString104();
            var timeMatches =
                TimePattern.Matches(text)
                           .Cast<Match>()
                           .ToList();
            for (var index = timeMatches.Count - 1; index >= 0; index--)
            {
                var match =
                    timeMatches[index];
                var hours =
                    int.Parse(match.Groups[1].Value);
                var minutes =
                    int.Parse(match.Groups[2].Value);
                var minuteWords =
                    NumberWords.SpellNumberText(minutes.ToString());
                // Minute counts ending in 1 but not 11 take the feminine one: 21 and 31 do, 11
                // does not.
                if (minutes % 10 == 1 && minutes % 100 != 11)
                {
                    minuteWords =
                        OnePattern.Replace(minuteWords, StringTable.GetString138());
                }

                // Hours use the masculine triple 130–132 and minutes the feminine triple 133–135.
                // For 14:05 the hour has last digit 4 and last two digits 14, so Pluralize picks
                // the third form; 5 minutes also picks the third form.
                var spoken =
                    $"{NumberWords.SpellNumberText(hours.ToString())}{space}{Pluralize(hours, StringTable.GetString130(), StringTable.GetString131(), StringTable.GetString132())}{space}{minuteWords}{space}{Pluralize(minutes, StringTable.GetString133(), StringTable.GetString134(), StringTable.GetString135())}";
                text =
                    text.Substring(0, match.Index) + spoken +
                    text.Substring(match.Index + match.Length);
            }

            var rangeMatches =
                TimeRangePattern.Matches(text)
                                .Cast<Match>()
                                .ToList();
            for (var index = rangeMatches.Count - 1; index >= 0; index--)
            {
                var match =
                    rangeMatches[index];
                var fromHours =
                    int.Parse(match.Groups[1].Value);
                var fromMinutes =
                    int.Parse(match.Groups[2].Value);
                var toHours =
                    int.Parse(match.Groups[3].Value);
                var toMinutes =
                    int.Parse(match.Groups[4].Value);
                var prefix =
                    text.Substring(0, match.Index);
                var parts =
                    new List<string>();
                // With no preposition in the preceding text, the word from GetString353 is put in
                // front.
                if (! PrepositionPattern.IsMatch(prefix))
                {
                    parts.Add(StringTable.GetString353());
                }

                // Both ends are inflected through CaseForms and zero minutes are left out:
                // 9:00–18:30 gives 9 with the hour suffix, then GetString480 with 18 and the hour
                // suffix, then 30 with the minute suffix.
                parts.Add(SpellInflectedNumber(fromHours) + StringTable.GetString478());
                if (fromMinutes != 0)
                {
                    parts.Add(SpellInflectedNumber(fromMinutes) + StringTable.GetString479());
                }

                parts.Add(StringTable.GetString480() + SpellInflectedNumber(toHours) + StringTable.GetString478());
                if (toMinutes != 0)
                {
                    parts.Add(SpellInflectedNumber(toMinutes) + StringTable.GetString479());
                }

                text =
                    prefix + string.Join(' ', parts) +
                    text.Substring(match.Index + match.Length);
            }

            var hourMatches =
                HoursPattern.Matches(text)
                            .Cast<Match>()
                            .ToList();
            for (var index = hourMatches.Count - 1; index >= 0; index--)
            {
                var match =
                    hourMatches[index];
                var hours =
                    int.Parse(match.Groups[1].Value);
                // The hour number is inflected only when PrepositionPattern matches the text
                // before it; the unit word still comes from Pluralize on the raw count.
                var spoken =
                    (PrepositionPattern.IsMatch(text.Substring(0, match.Index))
                         ? SpellInflectedNumber(hours)
                         : NumberWords.SpellNumberText(hours.ToString())) + space +
                    Pluralize(hours, StringTable.GetString130(), StringTable.GetString131(), StringTable.GetString132()) +
                    StringTable.GetString481();
                text =
                    text.Substring(0, match.Index) + spoken +
                    text.Substring(match.Index + match.Length);
            }

            var dateMatches =
                DatePattern.Matches(text)
                           .Cast<Match>()
                           .ToList();
            for (var index = dateMatches.Count - 1; index >= 0; index--)
            {
                var match =
                    dateMatches[index];
                var day =
                    int.Parse(match.Groups[1].Value);
                var month =
                    int.Parse(match.Groups[2].Value);
                // An invalid day or month skips the match, leaving its digits for the later
                // passes.
                if (day < 1 || day > 31 || month < 1 || month > 12)
                {
                    continue;
                }

                var prefixMatch =
                    DatePrefixPattern.Match(text.Substring(0, match.Index));
                // No prefix match and a prefix word in DatePrepositions both give case 482; only
                // another prefix word gives 483.
                var caseName =
                    prefixMatch.Success && DatePrepositions.Contains(prefixMatch.Groups[1].Value.ToLowerInvariant())
                        ? StringTable.GetString482()
                        : prefixMatch.Success
                            ? StringTable.GetString483()
                            : StringTable.GetString482();
                // The day goes through the int overload of NumberToOrdinal, which also rewrites
                // the ending for case 482.
                var spoken =
                    NumberToOrdinal(day, caseName) + space + MonthNames[month];
                if (match.Groups[3].Success)
                {
                    var year =
                        YearToRussian(int.Parse(match.Groups[3].Value));
                    // YearToRussian covers only 1000–2099; for other years no year words are
                    // added.
                    if (year != null)
                    {
                        spoken =
                            spoken + space + NumberToOrdinal(year, StringTable.GetString483()) + StringTable.GetString484();
                    }
                }

                text =
                    text.Substring(0, match.Index) + spoken +
                    text.Substring(match.Index + match.Length);
            }

            // Removes the `space` separators inside grouped numbers, so the following passes see
            // one digit run.
            text =
                SpacedNumberPattern.Replace(text, match => match.Groups[1].Value.Replace(space, StringTable.GetString22()));
            var countMatches =
                CountPattern.Matches(text)
                            .Cast<Match>()
                            .ToList();
            for (var index = countMatches.Count - 1; index >= 0; index--)
            {
                var match =
                    countMatches[index];
                var digits =
                    match.Groups[1]
                         .Value.Replace(space, StringTable.GetString22());
                // Non-digit text counts as 0, so Pluralize picks the third form; a value beyond
                // long.MaxValue makes long.Parse throw, and this pass has no catch.
                var number =
                    IsNumeric(digits) ? long.Parse(digits) : 0L;
                var words =
                    NumberWords.SpellNumberText(digits);
                var wordMatch =
                    PrecedingWordPattern.Match(text.Substring(0, match.Index));
                // After an inflecting preposition the number words go through CaseForms and the
                // unit form moves one slot: a count ending in 1 gets the 300 form, every other
                // count the 301 form. Without one, 21 has last digit 1 and last two digits 21, so
                // it takes the 299 form.
                var spoken =
                    wordMatch.Success && InflectingPrepositions.Contains(wordMatch.Groups[1].Value.ToLowerInvariant())
                        ? InflectWords(words) + space + Pluralize(number % 100, StringTable.GetString300(), StringTable.GetString301(), StringTable.GetString301())
                        : words + space + Pluralize(number % 100, StringTable.GetString299(), StringTable.GetString300(), StringTable.GetString301());
                text =
                    text.Substring(0, match.Index) + spoken +
                    text.Substring(match.Index + match.Length);
            }

            var numberUnitMatches =
                NumberUnitPattern.Matches(text)
                                 .Cast<Match>()
                                 .ToList();
            for (var index = numberUnitMatches.Count - 1; index >= 0; index--)
            {
                var match =
                    numberUnitMatches[index];
                var digits =
                    match.Groups[1]
                         .Value.Replace(space, StringTable.GetString22());
                if (! IsNumeric(digits))
                {
                    continue;
                }

                // Looked up by the exact matched word; the alternation is built from the same
                // keys, so the entry exists.
                var forms =
                    UnitFormsByWord[match.Groups[2].Value];
                var one =
                    forms.One;
                var few =
                    forms.Few;
                var many =
                    forms.Many;
                // long.Parse throws for values beyond long.MaxValue, and this pass has no catch.
                var number =
                    long.Parse(digits);
                var words =
                    ApplyGender(NumberWords.SpellNumberText(digits), forms.Gender);
                var wordMatch =
                    PrecedingWordPattern.Match(text.Substring(0, match.Index));
                // After an inflecting preposition the forms shift: one takes the old few, few
                // takes many, many stays. With one, 21 gets the original few form and 3 gets many.
                if (wordMatch.Success && InflectingPrepositions.Contains(wordMatch.Groups[1].Value.ToLowerInvariant()))
                {
                    words =
                        InflectWords(words);
                    var previousFew =
                        few;
                    few =
                        many;
                    one = previousFew;
                }

                text =
                    text.Substring(0, match.Index) + words + space +
                    Pluralize(number % 100, one, few, many) +
                    text.Substring(match.Index + match.Length);
            }

            var wordNumberMatches =
                WordNumberUnitPattern.Matches(text)
                                     .Cast<Match>()
                                     .ToList();
            for (var index = wordNumberMatches.Count - 1; index >= 0; index--)
            {
                var match =
                    wordNumberMatches[index];
                var numberWord =
                    match.Groups[1]
                         .Value;
                if (! NumberWordValues.TryGetValue(numberWord.ToLowerInvariant(), out var value))
                {
                    continue;
                }

                var forms =
                    UnitFormsByWord[match.Groups[3].Value];
                // Only the word's own value counts, with 10–14 treated as ending in 0: 12 gives 0
                // and Many, 3 gives Few, 20 gives Many.
                var lastDigit =
                    value.Value is >= 10 and <= 14
                        ? 0
                        : value.Value % 10;
                var unit =
                    lastDigit == 1
                        ? forms.One
                        : lastDigit is >= 2 and <= 4
                            ? forms.Few
                            : forms.Many;
                var lowerWord =
                    numberWord.ToLowerInvariant();
                // For a feminine unit, the masculine or neuter one becomes feminine, with separate
                // strings keeping a capital first letter; two is handled the same way.
                if (lastDigit == 1 && forms.Gender == 'f' && (lowerWord == StringTable.GetString137() || lowerWord == StringTable.GetString302()))
                {
                    numberWord =
                        char.IsUpper(numberWord[0]) ? StringTable.GetString485() : StringTable.GetString138();
                }
                else if (lastDigit == 2 && forms.Gender == 'f' && lowerWord == StringTable.GetString139())
                {
                    numberWord =
                        char.IsUpper(numberWord[0]) ? StringTable.GetString486() : StringTable.GetString140();
                }

                // Group 2, the text between the number word and the unit, is kept verbatim.
                text =
                    text.Substring(0, match.Index) + numberWord + match.Groups[2].Value + unit +
                    text.Substring(match.Index + match.Length);
            }

            var countUnitMatches =
                CountUnitPattern.Matches(text)
                                .Cast<Match>()
                                .ToList();
            for (var index = countUnitMatches.Count - 1; index >= 0; index--)
            {
                var match =
                    countUnitMatches[index];
                var forms =
                    UnitFormsByWord[match.Groups[2].Value];
                var wordMatch =
                    PrecedingWordPattern.Match(text.Substring(0, match.Index));
                var inflect =
                    wordMatch.Success && InflectingPrepositions.Contains(wordMatch.Groups[1].Value.ToLowerInvariant());
                var countWord =
                    match.Groups[1].Value;
                string spokenNumber;
                string unit;
                // Two special count words share one treatment: after a preposition both give
                // GetString244 with the Many form, matching CaseForms, which maps 243 and 245 to
                // 244. Otherwise a gender-specific word comes with the Few form. Other counts are
                // spelled, inflected when needed, and always use Few.
                if (countWord == StringTable.GetString487() || countWord == StringTable.GetString488())
                {
                    spokenNumber =
                        inflect ? StringTable.GetString244() :
                        forms.Gender != 'f' ? StringTable.GetString243() : StringTable.GetString245();
                    unit =
                        inflect ? forms.Many : forms.Few;
                }
                else
                {
                    spokenNumber =
                        NumberWords.SpellNumberText(countWord);
                    if (inflect)
                    {
                        spokenNumber =
                            InflectWords(spokenNumber);
                    }

                    unit =
                        forms.Few;
                }

                text =
                    text.Substring(0, match.Index) + spokenNumber + space + unit +
                    text.Substring(match.Index + match.Length);
            }

            var singleUnitMatches =
                SingleUnitPattern.Matches(text)
                                 .Cast<Match>()
                                 .ToList();
            for (var index = singleUnitMatches.Count - 1; index >= 0; index--)
            {
                var match =
                    singleUnitMatches[index];
                var wordMatch =
                    PrecedingWordPattern.Match(text.Substring(0, match.Index));
                var inflect =
                    wordMatch.Success && InflectingPrepositions.Contains(wordMatch.Groups[1].Value.ToLowerInvariant());
                // The whole match becomes one word, the inflected one after a preposition.
                text =
                    text.Substring(0, match.Index) +
                    (inflect ? StringTable.GetString244() : StringTable.GetString243()) +
                    text.Substring(match.Index + match.Length);
            }

            var numberMatches =
                NumberPattern.Matches(text)
                             .Cast<Match>()
                             .ToList();
            for (var index = numberMatches.Count - 1; index >= 0; index--)
            {
                var match =
                    numberMatches[index];
                // Any exception in this pass leaves the current match as it is, and the loop goes
                // on to the previous match.
                try
                {
                    var value =
                        match.Value;
                    // Regex.Match with a start index searches from there onward; the index check
                    // keeps only a suffix that begins right after the digits.
                    var suffix =
                        YearSuffixPattern.Match(text, match.Index + match.Length);
                    if (suffix.Success && suffix.Index == match.Index + match.Length && IsNumeric(value))
                    {
                        var number =
                            int.Parse(value);
                        // Only 1000–2099 are read as years, and YearToRussian returns words for
                        // that whole range.
                        if (number is >= 1000 and <= 2099)
                        {
                            var year =
                                YearToRussian(int.Parse(value));
                            if (year != null)
                            {
                                // Era picks the case from the suffix text; the suffix is consumed
                                // along with the number.
                                var caseName =
                                    Era(suffix.Value);
                                var spoken =
                                    NumberToOrdinal(year, caseName);
                                // When the suffix contains GetString489, an ending chosen by case
                                // is appended, with GetString493 for any other case.
                                if (suffix.Value.Contains(StringTable.GetString489()))
                                {
                                    spoken +=
                                        caseName == StringTable.GetString482() ? StringTable.GetString491() :
                                        caseName == StringTable.GetString483() ? StringTable.GetString484() :
                                        caseName == StringTable.GetString490() ? StringTable.GetString492() :
                                        StringTable.GetString493();
                                }

                                text =
                                    text.Substring(0, match.Index) + spoken +
                                    text.Substring(match.Index + match.Length + suffix.Length);
                                continue;
                            }
                        }
                    }

                    // Digit strings with a leading zero are read digit by digit, so 007 gives
                    // three separate words; others are spelled as one number.
                    var words =
                        IsNumeric(value) && value.StartsWith('0')
                            ? string.Join(' ', value.Select(digit => NumberWords.SpellNumberText(digit.ToString())))
                            : NumberWords.SpellNumberText(value);
                    var wordMatch =
                        PrecedingWordPattern.Match(text.Substring(0, match.Index));
                    // Uses CasePrepositions, not InflectingPrepositions, so the extra word in the
                    // latter does not inflect bare numbers.
                    if (wordMatch.Success && CasePrepositions.Contains(wordMatch.Groups[1].Value.ToLowerInvariant()))
                    {
                        words =
                            string.Join(' ', words.Split(' ').Select(word => CaseForms.GetValueOrDefault(word, word)));
                    }

                    text =
                        text.Substring(0, match.Index) + words +
                        text.Substring(match.Index + match.Length);
                }
                catch
                {
                }
            }

            return text;
        }
        /// <summary>
        /// True only for a non-empty string of ASCII digits 0–9; the empty string gives false.
        /// </summary>
        private static bool IsNumeric(string text)
        {
            return
                text.Length > 0 &&
                text.All(character => character >= '0' && character <= '9');
        }
        /// <summary>
        /// Picks a form from the last one and two digits: 1, 21 and 101 give one; 11 gives many;
        /// 2–4 and 22–24 give few; 12–14 give many; 0 and 5–20 give many. Passing number % 100
        /// changes nothing, and negative values fall through to many.
        /// </summary>
        private static string Pluralize(long number, string one, string few, string many)
        {
            var lastDigit =
                number % 10;
            var lastTwoDigits =
                number % 100;
            if (lastDigit == 1 && lastTwoDigits != 11)
            {
                return one;
            }

            if (lastDigit is >= 2 and <= 4 && lastTwoDigits is < 12 or > 14)
            {
                return few;
            }

            return
                many;
        }
        /// <summary>
        /// Spells the number and maps every word through CaseForms; words without an entry are
        /// kept.
        /// </summary>
        private static string SpellInflectedNumber(long number)
        {
            return
                string.Join(' ', NumberWords.SpellNumberText(number.ToString())
                                            .Split(' ')
                                            .Select(word => CaseForms.GetValueOrDefault(word, word)));
        }
        /// <summary>
        /// Maps each space-separated word through CaseForms, keeping words that have no entry.
        /// </summary>
        private static string InflectWords(string words)
        {
            return
                string.Join(' ', words.Split(' ')
                                      .Select(word => CaseForms.GetValueOrDefault(word, word)));
        }
        /// <summary>
        /// Handles 0–99 only. At 100 or more it looks up a key of 100 or higher in CompoundTens or
        /// RoundTens and throws KeyNotFoundException, and a negative number fails in Units. 47
        /// gives CompoundTens[40], the GetString104 string, then Units[7]; 40 gives RoundTens[40].
        /// </summary>
        private static string NumberToRussian(int number)
        {
            if (number == 0)
            {
                return
                    StringTable.GetString494();
            }

            if (number < 10)
            {
                return
                    Units[number];
            }

            if (number < 20)
            {
                return
                    Teens[number];
            }

            var tens =
                number / 10;
            var units =
                number % 10;
            if (units != 0)
            {
                return
                    CompoundTens[tens * 10] + StringTable.GetString104() + Units[units];
            }

            return
                RoundTens[tens * 10];
        }
        /// <summary>
        /// 2000 has its own word; 2001–2099 put GetString495 directly before the spelled remainder,
        /// with no separator added here. In 1000–1999, a year ending in 00 uses a fixed word for
        /// 1000, or GetString498 plus a round hundred (1900 uses key 9). Other years join
        /// GetString175, the hundreds word when the century is above 10, and the remainder: 1984
        /// gives 175, Hundreds[9], NumberToRussian(84); 1005 gives 175 and NumberToRussian(5). Any
        /// other year returns null.
        /// </summary>
        private static string YearToRussian(int year)
        {
            if (year is >= 2000 and <= 2099)
            {
                return
                    year != 2000
                        ? StringTable.GetString495() + NumberToRussian(year - 2000)
                        : StringTable.GetString496();
            }

            if (year is >= 1000 and <= 1999)
            {
                var century =
                    year / 100;
                var rest =
                    year % 100;
                if (rest == 0)
                {
                    return
                        century <= 10
                            ? StringTable.GetString497()
                            : StringTable.GetString498() + RoundHundreds[century - 10];
                }

                var parts =
                    new List<string>
                    {
                        StringTable.GetString175()
                    };
                if (century > 10)
                {
                    parts.Add(
                          Hundreds[century - 10]);
                }

                parts.Add(
                      NumberToRussian(rest));
                return
                    string.Join(' ', parts);
            }

            return
                null;
        }
        /// <summary>
        /// Case 482 returns the words unchanged. Otherwise, if OrdinalEndingPattern matches, the
        /// ending is replaced by one chosen from the case and from whether group 1 equals
        /// GetString499. Cases other than 483 and 490 take the last branch, and with no match the
        /// words come back unchanged.
        /// </summary>
        private static string NumberToOrdinal(string words, string caseName)
        {
            if (caseName == StringTable.GetString482())
            {
                return
                    words;
            }

            var ending =
                OrdinalEndingPattern.Match(words);
            if (! ending.Success)
            {
                return
                    words;
            }

            // The stem always drops exactly two characters, whatever length the matched ending
            // has.
            var stem =
                words[..^2];
            var endingText =
                ending.Groups[1].Value;
            if (caseName == StringTable.GetString483())
            {
                return stem + (endingText == StringTable.GetString499() ? StringTable.GetString501() : StringTable.GetString500());
            }

            if (caseName == StringTable.GetString490())
            {
                return stem + (endingText == StringTable.GetString499() ? StringTable.GetString503() : StringTable.GetString502());
            }

            return
                stem + (endingText == StringTable.GetString499() ? StringTable.GetString505() : StringTable.GetString504());
        }
        /// <summary>
        /// The three prefix checks run first, in order; then the last space-separated word of the
        /// trimmed suffix is compared with three words. An empty suffix uses the fallback string as
        /// its last word and ends at the default case 482.
        /// </summary>
        private static string Era(string suffix)
        {
            suffix =
                suffix.Trim();
            if (suffix.StartsWith(StringTable.GetString506()))
            {
                return
                    StringTable.GetString483();
            }

            if (suffix.StartsWith(StringTable.GetString507()))
            {
                return
                    StringTable.GetString490();
            }

            if (suffix.StartsWith(StringTable.GetString508()))
            {
                return
                    StringTable.GetString482();
            }

            var lastWord =
                suffix.Length <= 0 ? StringTable.GetString22() : suffix.Split(' ')[^1];
            if (lastWord == StringTable.GetString509())
            {
                return StringTable.GetString483();
            }

            if (lastWord == StringTable.GetString510())
            {
                return StringTable.GetString490();
            }

            if (lastWord == StringTable.GetString511())
            {
                return StringTable.GetString512();
            }

            return
                StringTable.GetString482();
        }
        /// <summary>
        /// Unlike the string overload, case 482 here replaces the last two characters with
        /// GetString513 or GetString514, chosen by group 1. Any other case, or no ending match,
        /// goes to the string overload. Day numbers take this path; years take the string overload.
        /// </summary>
        private static string NumberToOrdinal(int number, string caseName)
        {
            var words =
                NumberToRussian(number);
            var ending =
                OrdinalEndingPattern.Match(words);
            if (! ending.Success || caseName != StringTable.GetString482())
            {
                return
                    NumberToOrdinal(words, caseName);
            }

            var endingText =
                ending.Groups[1].Value;
            return
                words[..^2] + (endingText == StringTable.GetString499() ? StringTable.GetString514() : StringTable.GetString513());
        }
    }
}
