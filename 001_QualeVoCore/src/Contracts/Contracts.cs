using QualeVo.Core.Models;
using QualeVo.Core.Serialization;

namespace QualeVo.Core.Contracts;

/// <summary>Движок распознавания: окно PCM -> событие результата.</summary>
public interface IEngine
{
    Task<ResultEventEnvelope> InferWindowAsync(PcmWindow window, CancellationToken ct);
}

/// <summary>Созданный сеанс.</summary>
public sealed record SessionHandle(string SessionId);

/// <summary>Сеансы потокового распознавания: сборка окон, события, итог, отмена.</summary>
public interface ISessionManager
{
    Task<SessionHandle> CreateSessionAsync(string? model, string? mediaTypeHint,
        IReadOnlyDictionary<string, string>? metadata, CancellationToken ct);

    /// <summary>Окно, если набрано, иначе null.</summary>
    PcmWindow? TryPushAudio(string sessionId, byte[] data);

    void EmitToSession(string sessionId, ResultEventEnvelope result);

    /// <summary>Закрывает поток сеанса и отдаёт итоговое событие.</summary>
    Task<ResultEventEnvelope> FinishSessionAsync(string sessionId, CancellationToken ct);

    Task CancelSessionAsync(string sessionId, CancellationToken ct);
}

/// <summary>Сериализатор событий сеанса конкретного протокола.</summary>
public interface ISessionEventsSerializer;
