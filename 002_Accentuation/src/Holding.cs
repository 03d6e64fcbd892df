namespace Accentuation;

/// <summary>
/// Неизменяемая запись о позиции.
/// </summary>
public sealed record Holding(
    string Title,
    string Code,
    double Amount,
    int Count,
    int Total,
    int Limit,
    double Ratio,
    bool IsEnabled,
    string Note);
