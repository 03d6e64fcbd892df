using System.Collections.Concurrent;
using QualeVo.Core.Models;
using QualeVo.Core.Serialization;

namespace QualeVo.Host.Services.Models;

public enum SessionState
{
    Created,
    Open,
    StreamingActive,
    FinishRequested,
    Finished,
    Cancelled,
    Failed
}

/// <summary>
/// Represents a single streaming recognition session for the Vosk protocol.
/// </summary>
public sealed class VoskSession : IAsyncDisposable
{
    private readonly ConcurrentQueue<ResultEventEnvelope> _events = new();
    /// <summary>
    /// Stays null until SetFinalResult is called; GetFinalResult replaces null with an empty
    /// envelope.
    /// </summary>
    private ResultEventEnvelope? _finalResult;

    /// <summary>
    /// This initializer is overwritten by the constructor, so the id always comes from the caller.
    /// </summary>
    public string SessionId { get; } = Guid.NewGuid().ToString("N");
    public SessionState State { get; set; } = SessionState.Created;
    public DateTime CreatedAt { get; } = DateTime.UtcNow;
    public BinaryPcmAssembler Assembler { get; private set; }

    /// <summary>
    /// True if a closed fragment has been pushed to the assembler but not yet
    /// consumed by the engine via TryPushAudio.
    /// </summary>
    public bool HasPendingWindow { get; set; }

    public VoskSession(string sessionId, int windowMilliseconds)
    {
        SessionId = sessionId;
        Assembler = new BinaryPcmAssembler(windowMilliseconds);
    }

    /// <summary>
    /// Adds an event to the session buffer from the engine/scheduler thread.
    /// </summary>
    public void EmitEvent(ResultEventEnvelope result) => _events.Enqueue(result);

    /// <summary>
    /// Sets the final flush result for this session.
    /// </summary>
    public void SetFinalResult(ResultEventEnvelope result) => _finalResult = result;

    /// <summary>
    /// Processes all buffered events through the optional observer.
    /// </summary>
    public void DrainEvents(ISessionEventObserver? observer)
    {
        // Drains the whole queue even when observer is null, which discards the events.
        while (_events.TryDequeue(out var evt))
        {
            observer?.OnEvent(evt);
        }
    }

    /// <summary>
    /// Returns the final result if set, as a ResultEventEnvelope.
    /// </summary>
    public ResultEventEnvelope GetFinalResult()
    {
        return _finalResult ?? new ResultEventEnvelope();
    }

    public ValueTask DisposeAsync()
    {
        // Disposal only marks the session Cancelled; the assembler and any queued events are left
        // untouched.
        State = SessionState.Cancelled;
        return ValueTask.CompletedTask;
    }
}
