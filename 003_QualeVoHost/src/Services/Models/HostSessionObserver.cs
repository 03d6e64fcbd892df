using System.Collections.Concurrent;
using QualeVo.Core.Contracts;
using QualeVo.Core.Models;

namespace QualeVo.Host.Services.Models;

public interface ISessionEventObserver
{
    /// <summary>
    /// Called once for each buffered event when a session drains its queue.
    /// </summary>
    void OnEvent(ResultEventEnvelope envelope);
}

/// <summary>
/// Collects ResultEventEnvelope events delivered by the engine for a given session.
/// </summary>
public sealed class HostSessionObserver : ISessionEventObserver
{
    private readonly string _sessionId;
    /// <summary>
    /// Events are only enqueued, never read, within this class.
    /// </summary>
    private readonly ConcurrentQueue<ResultEventEnvelope> _events = new();

    public HostSessionObserver(string sessionId)
    {
        _sessionId = sessionId;
    }

    public void OnEvent(ResultEventEnvelope envelope)
    {
        _events.Enqueue(envelope);
    }
}
