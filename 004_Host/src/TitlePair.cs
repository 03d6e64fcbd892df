/*
 * Immutable label pair that displays as its second label.
 */
namespace Host;

internal sealed record TitlePair(string FirstLabel, string SecondLabel)
{
    public override string ToString() => SecondLabel;
    public string GetFirstLabel() => FirstLabel;
}
