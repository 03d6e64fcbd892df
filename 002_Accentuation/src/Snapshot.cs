using System;

namespace Accentuation;

/// <summary>
/// Неизменяемый снимок данных.
/// </summary>
public sealed record Snapshot(
    long Id,
    Mode Instrument,
    long Timestamp,
    string Symbol,
    string Exchange,
    double Price,
    int Quantity,
    int LotSize,
    int Depth,
    int Rank,
    double Weight,
    int Level,
    int Step,
    string Label,
    string Description,
    bool IsActive)
{
    /// <summary>
    /// Возвращает признак наличия метки.
    /// </summary>
    public bool HasLabel => Label.Length > 0;

    /// <summary>
    /// Возвращает отметку времени (миллисекунды Unix) в локальном времени.
    /// </summary>
    public DateTimeOffset LocalTimestamp => DateTimeOffset.FromUnixTimeMilliseconds(Timestamp).ToLocalTime();
}
