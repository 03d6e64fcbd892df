using System.Collections.Concurrent;
using QualeVo.Core.Config;
using QualeVo.Core.Contracts;
using QualeVo.Core.Errors;
using QualeVo.Core.Models;
using QualeVo.Core.Serialization;
using QualeVo.Host.Services.Models;

namespace QualeVo.Host.Services.Session;

/// <summary>
/// Сеансы фасада Vosk поверх <see cref="VoskSession"/>: окна собирает его Assembler, итог -
/// декод остатка после закрытия потока.
/// </summary>
public sealed class VoskSessionManager(IEngine engine, EngineHostingConfig hosting) : ISessionManager
{
    private readonly ConcurrentDictionary<string, VoskSession> _sessions = new();

    public Task<SessionHandle> CreateSessionAsync(string? model, string? mediaTypeHint,
        IReadOnlyDictionary<string, string>? metadata, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The id is the GUID's 32 hex digits without hyphens, and the window length comes from the
        // hosting config.
        var session = new VoskSession(Guid.NewGuid().ToString("N"), hosting.WindowMilliseconds);
        // Metadata is optional. A bad rate such as "0" or "abc" throws before the session is
        // stored, so a failed create leaves nothing behind.
        if (metadata != null && metadata.TryGetValue("sample_rate", out var rate))
        {
            if (!int.TryParse(rate, out var hz) || hz <= 0)
                throw new SttException(ErrorCodes.InvalidMetadata, "неверная частота: " + rate);
            session.Assembler.SampleRate = hz;
        }
        // The session is marked Open before it is added to the dictionary, so any caller that
        // finds it by id sees it Open.
        session.State = SessionState.Open;
        _sessions[session.SessionId] = session;
        return Task.FromResult(new SessionHandle(session.SessionId));
    }

    public PcmWindow? TryPushAudio(string sessionId, byte[] data)
    {
        var session = Get(sessionId);
        session.State = SessionState.StreamingActive;
        return session.Assembler.Push(data);
    }

    public void EmitToSession(string sessionId, ResultEventEnvelope result) => Get(sessionId).EmitEvent(result);

    public async Task<ResultEventEnvelope> FinishSessionAsync(string sessionId, CancellationToken ct)
    {
        var session = Get(sessionId);
        session.State = SessionState.FinishRequested;
        // Only a non-null remainder is decoded; otherwise no final result is set here.
        if (session.Assembler.Flush() is { } rest)
        {
            var result = await engine.InferWindowAsync(rest, ct);
            session.SetFinalResult(new ResultEventEnvelope
                { EventType = ResultEventType.Final, WordResults = result.WordResults, MessageText = result.MessageText });
        }
        session.DrainEvents(new HostSessionObserver(sessionId));
        session.State = SessionState.Finished;
        return session.GetFinalResult();
    }

    public async Task CancelSessionAsync(string sessionId, CancellationToken ct)
    {
        // An unknown id is ignored here, unlike Get, which throws SessionNotFound. Only cancelling
        // removes a session from the dictionary; finishing leaves it stored.
        if (_sessions.TryRemove(sessionId, out var session)) await session.DisposeAsync();
    }

    private VoskSession Get(string sessionId) => _sessions.TryGetValue(sessionId, out var s)
        ? s : throw new SttException(ErrorCodes.SessionNotFound, "сеанс не найден: " + sessionId);
}

/// <summary>Сериализатор событий сеанса протокола Vosk.</summary>
public sealed class VoskSessionEventsSerializer : ISessionEventsSerializer;
