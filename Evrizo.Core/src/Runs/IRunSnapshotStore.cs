namespace Evrizo.Core.Runs;

/// <summary>
/// Local persistence of run records + logs.
/// Both the Bridge proxy (writing spoke-local runs) and the Desktop
/// (caching hub-fanout runs it has observed) use this seam. v1 ships
/// the flat-file implementation; SQLite is a future swap if measured
/// as needed (see PersistentCardinalityFile comment in ArtifactComponents.cs
/// for the deferred-migration posture).
///
/// All methods are async + idempotent (writes overwrite same key).
/// </summary>
public interface IRunSnapshotStore
{
    /// <summary>
    /// Persist a finalised run record + its log buffer. Idempotent:
    /// re-saving the same runId overwrites prior content cleanly.
    /// Implementations may write across multiple files (record.json +
    /// logs.json) but the rename-into-place per file ensures a reader
    /// either sees the prior complete file or this write, never a
    /// torn intermediate.
    /// </summary>
    Task SaveAsync(RunRecord record, IReadOnlyList<LogLine> logs, CancellationToken ct);

    /// <summary>Returns null when no record exists for the given runId.</summary>
    Task<RunRecord?> GetAsync(string runId, CancellationToken ct);

    /// <summary>
    /// List all persisted runs as summaries, newest-first by StartedAt.
    /// Cheap projection — doesn't load per-node log buffers.
    /// </summary>
    Task<IReadOnlyList<RunSummary>> ListAsync(CancellationToken ct);

    /// <summary>
    /// Log lines for the given run with Seq &gt; sinceSeq. Empty list if
    /// none / no such run. Caller drives incremental fetches by tracking
    /// the last Seq they observed.
    /// </summary>
    Task<IReadOnlyList<LogLine>> GetLogsAsync(string runId, long sinceSeq, CancellationToken ct);

    /// <summary>
    /// Roll-call panel data fetch: parse the run's logs into
    /// per-(nodeId, pin) outgoing port values, most-recent-write-wins
    /// per pair. Each entry's value is the post-redaction DataValue
    /// (matching the live PortValueBadge render). Empty dict when the
    /// run has no logs, or all logged pins are scope pins.
    /// </summary>
    Task<IReadOnlyDictionary<(string NodeId, string Pin), object?>> GetPortValuesAsync(string runId, CancellationToken ct);
}
