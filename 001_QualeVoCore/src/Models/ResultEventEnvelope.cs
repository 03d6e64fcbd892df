namespace QualeVo.Core.Models;

/// <summary>Вид события результата распознавания.</summary>
public enum ResultEventType
{
    /// <summary>Пустой результат: клиенту не отправляется.</summary>
    Unknown,
    /// <summary>Результат окна внутри потока.</summary>
    Partial,
    /// <summary>Итог потока после его закрытия.</summary>
    Final,
}

/// <summary>Слово результата с границами окна, в котором оно распознано, с.</summary>
public sealed record WordResult(string Word, double StartSecond, double EndSecond);

/// <summary>Событие результата распознавания, которое движок отдаёт сеансу.</summary>
public sealed class ResultEventEnvelope
{
    public ResultEventType EventType { get; init; } = ResultEventType.Unknown;
    public IReadOnlyList<WordResult> WordResults { get; init; } = [];
    public string MessageText { get; init; } = "";
}
