namespace QualeVo.Core.PostProcess;

// ---------------------------------------------------------------------------
// PyNum — Python-совместимая арифметика значений (int / float)
// ---------------------------------------------------------------------------

/// <summary>Числовое значение с признаком вещественности (целое / плавающее) в духе Python:
/// признак вещественности наследуется при сложении и умножении.</summary>
internal readonly record struct PyNum(double Value, bool IsFloat)
{
    public static PyNum Int(long v) => new(v, false);
    public static PyNum Flt(double v) => new(v, true);

    /// <summary>
    /// One float operand makes the result a float, so Int(2) plus Flt(0.5) gives 2.5 with IsFloat set.
    /// </summary>
    public static PyNum Add(PyNum a, PyNum b) => new(a.Value + b.Value, a.IsFloat || b.IsFloat);
    public static PyNum Mul(PyNum a, PyNum b) => new(a.Value * b.Value, a.IsFloat || b.IsFloat);

    /// <summary>Банкирское округление как в Python.</summary>
    public static PyNum Round(PyNum a, int digits) =>
        new(Math.Round(a.Value, digits, MidpointRounding.ToEven), a.IsFloat);
}

// ---------------------------------------------------------------------------
// Result — результат работы парсера: значение + ошибка
// ---------------------------------------------------------------------------

internal sealed record ParserResult(PyNum Value, double Error);
