namespace Evrizo.Core.Execution;

/// <summary>
/// The count of work a run still owes: messages queued on edges, messages parked behind full
/// edges, activations in flight, retries waiting, armed timers, open loop instances and open
/// gather groups. The run ends when every term is zero. Each operation moves work between terms
/// exactly as the scheduler does, so a message is counted from its commit until it is consumed
/// or retired.
/// </summary>
internal sealed class QuiescenceLedger
{
    private long _queued;
    private long _parked;
    private long _inFlight;
    private long _retries;
    private long _timers;
    private long _loops;
    private long _gathers;

    public bool IsZero => _queued == 0 && _parked == 0 && _inFlight == 0 && _retries == 0 && _timers == 0 && _loops == 0 && _gathers == 0;

    /// <summary>Messages currently queued on edges.</summary>
    public long QueuedSnapshot => _queued;

    /// <summary>Messages put on edges from outside an activation.</summary>
    public void Seed(int n) => _queued += n;

    /// <summary>A body worker starts, taking <paramref name="consumed"/> queued messages.</summary>
    public void Launch(int consumed) { _queued -= consumed; _inFlight++; }

    /// <summary>A body worker's outputs were committed.</summary>
    public void Completed(int filled, int parked) { _inFlight--; Commit(filled, parked); }

    public void Faulted() => _inFlight--;

    public void Canceled() => _inFlight--;

    public void ScheduleRetry() => _retries++;

    /// <summary>A waiting retry is relaunched.</summary>
    public void FireRetry() { _retries--; _inFlight++; }

    /// <summary>A parked message moved onto its edge.</summary>
    public void CommitDrained() { _parked--; _queued++; }

    public void RetireParked(int n) => _parked -= n;

    public void RetireQueued(int n) => _queued -= n;

    /// <summary>
    /// A hard stop: the queued base is retired, and so is everything the stop drops (parked
    /// messages, waiting retries, timers, loop instances and gather groups). Only in-flight
    /// activations remain, and each settles with its own completion.
    /// </summary>
    public void StopRetire(long queued)
    {
        _queued -= queued;
        _parked = 0;
        _retries = 0;
        _timers = 0;
        _loops = 0;
        _gathers = 0;
    }

    /// <summary>A loop node consumed a message inline.</summary>
    public void LooperConsumed() => _queued--;

    public void LooperCommitted(int filled, int parked) => Commit(filled, parked);

    public void OpenLoopInstance() => _loops++;

    public void CloseLoopInstance() => _loops--;

    /// <summary>Timers armed, each holding the one message it consumed.</summary>
    public void ArmTimer(int n) { _queued -= n; _timers += n; }

    public void FireTimer(int filled, int parked) { _timers--; Commit(filled, parked); }

    /// <summary>A merge consumed a message inline.</summary>
    public void MergeConsumed() => _queued--;

    public void MergeForwarded(int filled, int parked) => Commit(filled, parked);

    public void OpenGather() => _gathers++;

    public void CloseGather() => _gathers--;

    public void RouteErrorCommitted(int filled, int parked) => Commit(filled, parked);

    public void RouteSeedCommitted(int filled, int parked) => Commit(filled, parked);

    private void Commit(int filled, int parked)
    {
        _queued += filled;
        _parked += parked;
    }
}
