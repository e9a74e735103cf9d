namespace Evrizo.Mcp.Http;

/// <summary>
/// Tracks MCP request activity so a shared server can stop itself once it has been
/// idle. An in-flight request always counts as active: a model rarely calls every
/// few minutes, but a reindex or review can run for an hour.
/// </summary>
internal sealed class McpActivityTracker(TimeProvider time)
{
    private readonly object _gate = new();
    private int _inFlight;
    /// <summary>
    /// Starting the clock at construction gives a fresh server a full idle period before it can
    /// stop.
    /// </summary>
    private DateTimeOffset _lastActivity = time.GetUtcNow();

    // Set once the idle check decides to shut down. A request arriving after that
    // must be refused: keeping it in flight would hold the server up indefinitely.
    private bool _draining;

    /// <summary>Registers a request unless the server is already draining.</summary>
    public bool TryBegin()
    {
        lock (_gate)
        {
            if (_draining)
                return false;

            _inFlight++;
            _lastActivity = time.GetUtcNow();
            return true;
        }
    }

    public void End()
    {
        lock (_gate)
        {
            // End must pair with a successful TryBegin; the guard calls it only in that case, from
            // a finally block.
            _inFlight--;
            // Ending a request resets the idle clock too, so idleness counts from when the last
            // request finished.
            _lastActivity = time.GetUtcNow();
        }
    }

    /// <summary>
    /// Atomically checks idleness and blocks new requests, so the server cannot pass
    /// the idle check and then begin serving a request in the gap before shutdown.
    /// An in-flight run has no request of its own, so the runs check is what keeps
    /// the server alive while it works.
    /// </summary>
    public bool TryBeginDrain(TimeSpan idleFor, Func<bool> busy)
    {
        lock (_gate)
        {
            // Once draining, the answer stays yes; the flag is never cleared.
            if (_draining)
                return true;

            // The busy callback runs under the lock, so it must not call back into this tracker.
            if (_inFlight > 0 || time.GetUtcNow() - _lastActivity < idleFor || busy())
                return false;

            _draining = true;
            return true;
        }
    }

    /// <summary>
    /// Stops new requests without the idle check, so a session install can have the
    /// server step aside. Sessions already in flight finish on their own.
    /// </summary>
    public void ForceDrain()
    {
        lock (_gate)
            _draining = true;
    }
}
