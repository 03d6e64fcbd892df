/*
 * Loads the lookup tables used for restoration from two tab-separated files in one directory. One
 * file maps strings to integer ids, and the other maps a key to a pair of integer positions.
 * LoadFromDirectory fills both dictionaries, takes the padding id from a fixed entry of the id
 * table, and copies the alphabet and marker strings from the string table.
 */
using Localization;

namespace Accentuation;

public sealed class RestorerData
{
    public required Dictionary<string, int> WordIds { get; init; }

    public required int PaddingId { get; init; }

    // ключ → (позиция ударения, позиция ё)
    public required Dictionary<string, (int, int)> YoVariants { get; init; }

    public required string Alphabet { get; init; }
    public required string YoMarker { get; init; }

    public static RestorerData LoadFromDirectory(string directory)
    {
        var wordIds = new Dictionary<string, int>(200000, StringComparer.Ordinal);
        foreach (string line in FileLoader.ReadLines(Path.Combine(directory, StringTable.GetString31())))
        {
            int t = line.IndexOf('\t');
            wordIds[line[..t]] = int.Parse(line[(t + 1)..]);
        }

        var variants = new Dictionary<string, (int, int)>(40000, StringComparer.Ordinal);
        foreach (string line in FileLoader.ReadLines(Path.Combine(directory, StringTable.GetString32())))
        {
            string[] v = line.Split('\t');
            variants[v[0]] = (int.Parse(v[1]), int.Parse(v[2]));
        }

        return new RestorerData()
        {
            WordIds = wordIds,
            PaddingId = wordIds[StringTable.GetString33()],
            YoVariants = variants,
            Alphabet = StringTable.GetString28(),
            YoMarker = StringTable.GetString27()
        };
    }
}
