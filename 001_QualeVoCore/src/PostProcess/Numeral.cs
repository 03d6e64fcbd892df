/*
 * Numeral is an immutable parsed number: a value, a level and flags, with IsFloat worked out from
 * the value. NumericToken wraps a Numeral with an error and a significance flag that can be
 * changed later.
 */
namespace QualeVo.Core.PostProcess;

public sealed class Numeral
{
    public Numeral(double value, int level, bool isMultiplier = false, bool isElevenToNineteen = false)
    {
        Value = value;
        Level = level;
        IsMultiplier = isMultiplier;
        IsElevenToNineteen = isElevenToNineteen;
        // 2.5 and infinities give true and 3.0 gives false. NaN also gives true, because NaN never
        // equals Math.Floor(NaN).
        IsFloat = value != Math.Floor(value) || double.IsInfinity(value);
    }

    public double Value { get; }
    public int Level { get; }
    public bool IsMultiplier { get; }
    public bool IsElevenToNineteen { get; }
    public bool IsFloat { get; }
}

internal sealed class NumericToken
{
    public NumericToken(Numeral numeral, double error = 0.0)
    {
        Numeral = numeral;
        Error = error;
    }

    public Numeral Numeral { get; }
    public double Error { get; set; }
    public bool IsSignificant { get; set; }
}
