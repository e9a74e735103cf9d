namespace Evrizo.Core.Execution;

/// <summary>
/// A long-lived execution session for a flow: the trigger sources outlive
/// individual runs within this one session, and several logical runs may be
/// in flight at the same time and finish out of order.
/// </summary>
public interface IFlowSession : IAsyncDisposable
{
    /// <summary>Every <see cref="ExecutionEvent"/> any run in this session emits,
    /// interleaved by completion order.</summary>
    IObservable<ExecutionEvent> Events { get; }

    /// <summary>Whether any logical run is currently in flight.</summary>
    bool IsRunning { get; }

    /// <summary>
    /// Fires once the session is fully DRAINED — the last run completed and no
    /// further work is pending.
    /// </summary>
    Task Completion { get; }

    /// <summary>Starts every trigger source's own independent loop (one per
    /// distinct source node) on its own background task, returning once all are spawned —
    /// the source loops themselves then run (and, for bounded sources, may
    /// complete) entirely on their own. Single-use per session.</summary>
    Task StartAsync(CancellationToken ct);

    /// <summary>
    /// Cancels every source loop, awaits every source task, then awaits the
    /// in-flight runs' own completion. Pending work is cancelled, not drained.
    /// </summary>
    Task StopAsync();

    /// <summary>Waits until the session has drained.</summary>
    Task DrainAsync();

    /// <summary>Fires the manual trigger at <paramref name="nodeId"/>.</summary>
    void FireManualTrigger(string nodeId);
}
