/*
 * Restores ё and stress markers in text piece by piece, combining a lexicon of exceptions with an
 * ONNX model run on character n-gram ids. Restore first splits the text with Tokenize into raw
 * pieces, normalized lookup forms and a predict flag per piece. ModelPass then encodes every form,
 * runs the session once for the whole text and turns its two outputs into softmax rows of 10 and 7
 * classes per piece. Each piece is passed through, marked before each ё, rewritten from
 * YoVariants, or edited by the winning classes via FindPluses, and the pieces are concatenated
 * back. The session is created in the constructor and released by Dispose.
 */
using System.Text.RegularExpressions;
using Localization;

namespace Accentuation;

public sealed class YoRestorer : IDisposable
{
    private readonly RestorerData _data;
    private readonly Microsoft.ML.OnnxRuntime.InferenceSession _session;
    private static readonly Regex TokenRegex = new(StringTable.GetString29(), RegexOptions.Compiled);
    private static readonly Regex IgnoreRegex = new(StringTable.GetString30(), RegexOptions.Compiled);
    private const string Vowels = "аоуыэиеяёю";

    public YoRestorer(RestorerData data, string modelPath)
    {
        _data = data;
        using var options = new Microsoft.ML.OnnxRuntime.SessionOptions { IntraOpNumThreads = 1 };
        _session = FileLoader.CreateSession(modelPath, options);
    }

    public void Dispose()
    {
        _session.Dispose();
    }

    public string Restore(
        string text,
        bool doAccent = true,
        bool doYo = true,
        bool toStress = true,
        IReadOnlyCollection<string>? wordsToIgnore = null)
    {
        if (!doAccent && !doYo)
        {
            return text;
        }

        // Tokenize and ModelPass return lists aligned by piece, so index wi names the same piece
        // in all of them.
        var (wordsRaw, wordsLocs, predict) = this.Tokenize(text, wordsToIgnore);

        var (accProbs, accIdx, stressProbs, stressIdx) = this.ModelPass(wordsLocs);

        var accented = new List<string>(wordsRaw.Count);
        for (int wi = 0; wi < wordsRaw.Count; wi++)
        {
            string word = wordsRaw[wi];
            string loc = wordsLocs[wi];
            if (!predict[wi]) { accented.Add(word); continue; }

            string lower = word.ToLowerInvariant();
            bool hasMarker = lower.Contains(_data.YoMarker);
            bool hasYo = lower.Contains('ё');
            // A piece that already has both the marker and ё is treated as finished.
            if (hasMarker && hasYo) { accented.Add(word); continue; }

            if (!hasMarker && hasYo && doAccent)
            {
                // single-vowel word
                if (CountVowels(lower) == 1 && !toStress) { accented.Add(word); continue; }
                // mark stress before each ё
                var yoPositions = FindAll(lower, 'ё');
                // Adding i shifts each original ё position past the markers already inserted to
                // its left; ё at 1 and 4 gives insertions at 1 and then at 5.
                for (int i = 0; i < yoPositions.Count; i++)
                {
                    int idx = yoPositions[i];
                    word = word[..(idx + i)] + _data.YoMarker + word[(idx + i)..];
                }
                accented.Add(word);
            }
            else if (_data.YoVariants.TryGetValue(loc, out var exc))
            {
                // Lexicon exception word: replace raw string directly.
                accented.Add(this.ApplyException(word, hasMarker, exc));
            }
            else
            {
                // Model-based accentuation.
                int accClass    = accIdx[wi];
                // A softmax probability can't exceed 1, so a threshold of 1 turns that prediction
                // off when its feature is disabled; otherwise the winning class needs more than
                // 0.5. Accent is not predicted over an existing marker.
                bool accPredict = accProbs[wi][accClass] > (doAccent ? 0.5f : 1f) && !hasMarker;
                int stressClass  = stressIdx[wi];
                bool stressPredict = stressProbs[wi][stressClass] > (doYo ? 0.5f : 1f);

                // With an existing marker, the vowels before each marker give the ordinal of the
                // stressed vowel, which the marker stands in front of.
                int vowelsBefore = 0;
                // Example: the pieces before two markers hold 2 and then 1 alphabet letters, which
                // gives pluses [2, 3]. Without a marker, the accent class itself is the ordinal.
                List<int> pluses = hasMarker ? lower.Split(_data.YoMarker)[..^1].Select(s => vowelsBefore += CountVowels(s)).ToList() : [accClass];
                var (pluses2, whereTo, nOcc, firstOcc) = FindPluses(lower, pluses, [stressClass]);

                if (nOcc == 0) { accented.Add(word); continue; }

                // Apply ё at stress position(s)
                foreach (int wt in whereTo)
                {
                    // ё is written only where the predicted е coincides with a marked vowel
                    // position and the stress class is confident, and the original letter's case
                    // is kept.
                    if (pluses2.Contains(wt) && stressPredict && lower[wt] == 'е')
                        word = word[..wt] + (char.IsLower(word[wt]) ? 'ё' : 'Ё') + word[(wt + 1)..];
                }

                // With one vowel, the marker goes on it regardless of the model, governed only by
                // toStress and doAccent.
                if (nOcc == 1)
                {
                    pluses2 = [firstOcc];
                    accPredict = toStress && doAccent;
                }

                if (!hasMarker && accPredict)
                {
                    for (int i = 0; i < pluses2.Count; i++)
                    {
                        int p = pluses2[i];
                        word = word[..(p + i)] + _data.YoMarker + word[(p + i)..];
                    }
                }
                accented.Add(word);
            }
        }

        return string.Concat(accented);
    }

    // Tokenize words
    private (List<string>, List<string>, List<bool>) Tokenize(string text, IReadOnlyCollection<string>? wordsToIgnore)
    {
        var wordsRaw = new List<string>();
        var wordsLocs = new List<string>();
        var predict = new List<bool>();

        foreach (string token in TokenRegex.Split(text))
        {
            // All hyphen-split parts but the last get a string-table suffix appended and are
            // always predicted. The last part is skipped when it equals a fixed string-table word.
            string[] parts = token.Split('-');
            List<string> rawWords;
            List<bool> rawPredict;
            if (parts.Length == 1)
            {
                rawWords = [parts[0]];
                rawPredict = [true];
            }
            else
            {
                rawWords = parts[..^1].Select(part => part + StringTable.GetString569()).ToList();
                rawWords.Add(parts[^1]);
                rawPredict = parts[..^1].Select(_ => true).ToList();
                rawPredict.Add(parts[^1] != StringTable.GetString21());
            }
            foreach (var (rw, rp) in rawWords.Zip(rawPredict))
            {
                // The lookup form is the lowercased part with IgnoreRegex matches replaced. An
                // empty form, or one listed in wordsToIgnore, disables prediction, but the raw
                // part is still kept for output.
                string lower = IgnoreRegex.Replace(rw.ToLowerInvariant(), StringTable.GetString22());
                bool pred = lower.Length > 0
                    && (wordsToIgnore == null || !wordsToIgnore.Contains(lower))
                    && rp;
                wordsRaw.Add(rw); wordsLocs.Add(lower); predict.Add(pred);
            }
        }
        return (wordsRaw, wordsLocs, predict);
    }

    private (List<float[]>, List<int>, List<float[]>, List<int>) ModelPass(List<string> wordsLocs)
    {
        // encoded holds all ids end to end, and wordLengths holds each piece's start offset: id
        // counts 3 and 2 give [0, 3, 5], which is trimmed to [0, 3].
        var encoded = new List<long>();
        var wordLengths = new List<long> { 0L };
        foreach (string loc in wordsLocs)
        {
            List<long> ids = CharInputs(loc)
                .Where(_data.WordIds.ContainsKey)
                .Select<string, long>(s => _data.WordIds[s])
                .ToList();
            // N-grams missing from the id table are dropped, and a piece with none gets the
            // padding id, so each piece contributes at least one id.
            if (ids.Count == 0) ids = [_data.PaddingId];
            encoded.AddRange(ids);
            wordLengths.Add(wordLengths[wordLengths.Count - 1] + ids.Count);
        }
        wordLengths.RemoveAt(wordLengths.Count - 1);

        // Because every piece adds an id, this happens only when there are no pieces, and the
        // zero-length buffers then yield empty lists without running the session.
        if (encoded.Count == 0)
        {
            var (accProbs0, accIdx0) = ApplyProbs(new float[wordsLocs.Count * 10], wordsLocs.Count, 10);
            var (stressProbs0, stressIdx0) = ApplyProbs(new float[wordsLocs.Count * 7], wordsLocs.Count, 7);
            return (accProbs0, accIdx0, stressProbs0, stressIdx0);
        }

        // RunOnnx using DenseTensor.
        var inputs = new List<Microsoft.ML.OnnxRuntime.NamedOnnxValue>
        {
            Microsoft.ML.OnnxRuntime.NamedOnnxValue.CreateFromTensor(StringTable.GetString23(),
                new Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<long>(
                    encoded.ToArray().AsMemory(), [encoded.Count])),
            Microsoft.ML.OnnxRuntime.NamedOnnxValue.CreateFromTensor(StringTable.GetString24(),
                new Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<long>(
                    wordLengths.ToArray().AsMemory(), [wordLengths.Count])),
        };
        using var results = _session.Run(inputs);
        var accRaw = results.First(v => v.Name == StringTable.GetString637()).AsTensor<float>();
        var stressRaw = results.First(v => v.Name == StringTable.GetString638()).AsTensor<float>();

        // The outputs are read as row-major blocks of 10 accent scores and 7 stress scores per
        // piece.
        var (accProbs, accIdx) = ApplyProbs(accRaw.ToArray(), wordsLocs.Count, 10);
        var (stressProbs, stressIdx) = ApplyProbs(stressRaw.ToArray(), wordsLocs.Count, 7);
        return (accProbs, accIdx, stressProbs, stressIdx);
    }

    /// <summary>
    /// Surrounds the word with string-table padding and returns every substring of lengths 1 to
    /// word.Length + 3, shortest first. Repeats are kept, and lengths longer than the padded string
    /// add nothing.
    /// </summary>
    private static List<string> CharInputs(string word)
    {
        var result = new List<string>();
        string padded = StringTable.GetString25() + word + StringTable.GetString26();
        for (int length = 1; length <= word.Length + 3; length++)
        {
            for (int start = 0; start + length <= padded.Length; start++)
            {
                result.Add(padded.Substring(start, length));
            }
        }
        return result;
    }

    /// <summary>
    /// Applies softmax to each row after subtracting the row maximum, so each exponential is at
    /// most 1; argmax keeps the first index on ties. Row [1, 3, 3] gives about [0.063, 0.468,
    /// 0.468] and best 1.
    /// </summary>
    private static (List<float[]>, List<int>) ApplyProbs(float[] raw, int count, int size)
    {
        var probs = new List<float[]>(count);
        var indices = new List<int>(count);
        for (int i = 0; i < count; i++)
        {
            int offset = i * size;
            float maxV = float.NegativeInfinity;
            for (int j = 0; j < size; j++) maxV = Math.Max(maxV, raw[offset + j]);
            float sum = 0;
            var row = new float[size];
            for (int j = 0; j < size; j++) { row[j] = MathF.Exp(raw[offset + j] - maxV); sum += row[j]; }
            int best = 0;
            for (int j = 0; j < size; j++)
            {
                row[j] /= sum;
                if (row[j] > row[best]) best = j;
            }
            probs.Add(row);
            indices.Add(best);
        }
        return (probs, indices);
    }

    // Exception-table words.
    private string ApplyException(string raw, bool hasMarker, (int, int) exc)
    {
        string word;
        if (hasMarker)
        {
            var pluses = FindAll(raw, '+');
            word = raw.Replace(StringTable.GetString27(), StringTable.GetString22());
            var (e, z) = exc;
            if (z != -1 && pluses.Contains(z + 1))
                word = word[..z] + (char.IsLower(word[z]) ? 'ё' : 'Ё') + word[(z + 1)..];
            foreach (int position in pluses)
                word = word[..position] + StringTable.GetString27() + word[position..];
        }
        else
        {
            var (e, z) = exc;
            if (z != -1)
                raw = raw[..z] + (char.IsLower(raw[z]) ? 'ё' : 'Ё') + raw[(z + 1)..];
            word = raw[..e] + StringTable.GetString27() + raw[e..];
        }
        return word;
    }

    // FindPluses
    private static (List<int> plusesAll, List<int> whereTo, int nOccurences, int firstOccurence)
        FindPluses(string word, List<int> plusesRaw, List<int> plusesRawRight)
    {
        // Ordinals beyond the vowel count are dropped. Stress classes count the е letters from 1,
        // and class 0 gives nothing: е at 1 and 4 with class 2 gives whereTo [4]. nOccurences
        // counts alphabet letters, and firstOccurence is the first one's position or -1.
        var vowelPositions = FindAll(word, StringTable.GetString28().Contains);
        var yePositions = FindAll(word, c => c == 'е');
        var plusesAll = plusesRaw.Where(i => i < vowelPositions.Count && vowelPositions.Count > 0).Select(i => vowelPositions[i]).ToList();
        var whereTo = plusesRawRight.Where(i => i > 0 && i - 1 < yePositions.Count && yePositions.Count > 0).Select(i => yePositions[i - 1]).ToList();
        int nOccurences = vowelPositions.Count;
        int firstOccurence = vowelPositions.Count > 0 ? vowelPositions[0] : -1;
        return (plusesAll, whereTo, nOccurences, firstOccurence);
    }

    private static List<int> FindAll(string word, char target)
    {
        return FindAll(word, c => c == target);
    }

    private static List<int> FindAll(string word, Func<char, bool> predicate)
    {
        var result = new List<int>();
        for (int i = 0; i < word.Length; i++)
            if (predicate(word[i])) result.Add(i);
        return result;
    }

    /// <summary>
    /// Counts characters found in the string-table alphabet, the same set FindPluses uses.
    /// </summary>
    private static int CountVowels(string word)
        => word.Count(StringTable.GetString28().Contains);
}
