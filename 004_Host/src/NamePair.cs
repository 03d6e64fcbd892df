/*
 * Immutable pair of texts whose string form is the second text alone.
 */
namespace Host;

internal sealed record NamePair(string FirstText, string SecondText)
{
    public override string ToString() => SecondText;
    public string GetFirstText() => FirstText;
    public string GetSecondText() => SecondText;
}
