using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Evrizo.Core.Runs;

namespace Evrizo.Mcp.Runs;

/// <summary>
/// One invocation's state. SEPARATE from <c>ExecutionContext</c> (flow-scoped static
/// reference data: Vars/Env/Config only). Concurrent run contexts are
/// therefore isolated by construction — never a process-global “the run’s context”.
///
/// Mutable fields are touched with <see cref="Gate"/> held except where documented:
/// <see cref="Logs"/> is appended under the gate and read by the paging reader under the
/// gate; <see cref="Seq"/> is written under the gate by the (single) runner at each
/// node start/end and read by pollers — a stale read is acceptable (progress polling is
/// advisory; the terminal summary is authoritative and re-read only AFTER the task
/// completes, which establishes happens-before). <see cref="State"/>/<see cref="Record"/>
/// are set once at the terminal transition inside the gate before the signal.
/// </summary>
internal sealed class RunHandle
{
    public RunHandle(string runId, string flowName, string flowPath, DateTimeOffset startedAt)
    {
        RunId = runId;
        FlowName = flowName;
        FlowPath = flowPath;
        StartedAt = startedAt;
        // The token source belongs to this run alone, so cancelling it leaves other runs
        // untouched.
        Cts = new CancellationTokenSource();
        State = "running";
        // Ordinal comparison makes node ids match exactly and case-sensitively.
        NodeStatuses = new Dictionary<string, string>(StringComparer.Ordinal);
        Logs = new List<LogLine>();
    }

    /// <summary>
    /// Each run locks its own object, so work on one run never blocks another.
    /// </summary>
    public object Gate { get; } = new();

    public string RunId { get; }
    public string FlowName { get; }
    public string FlowPath { get; }
    public DateTimeOffset StartedAt { get; }
    public CancellationTokenSource Cts { get; }
    /// <summary>
    /// Null until assigned after construction.
    /// </summary>
    public Task Task { get; set; }

    /// <summary>Guarded by <see cref="Gate"/>.</summary>
    public string State;
    /// <summary>Guarded by <see cref="Gate"/>; set (non-null) exactly when State==cancelled.</summary>
    public string CancelReason;
    /// <summary>Guarded by <see cref="Gate"/>; named hint for a stuck run, resolved
    /// from the gateway even if the run is cancelled later.</summary>
    public string CancelCauseHint;
    /// <summary>Written under Gate; read without it by pollers (stale OK).</summary>
    public long Seq;
    /// <summary>Guarded by <see cref="Gate"/>; the authoritative summary.</summary>
    public RunRecord Record;

    /// <summary>Guarded by <see cref="Gate"/>; null until the terminal transition is written.</summary>
    public string PersistError;
    /// <summary>True when a usable run record was written for this run.</summary>
    public bool Persisted;

    /// <summary>node_id → "running" | "succeeded" | "failed". Totals.NodesCompleted =
    /// count(succeeded). Guarded by <see cref="Gate"/>.</summary>
    public Dictionary<string, string> NodeStatuses { get; }

    /// <summary>
    /// List is not thread-safe; append and page it only while holding Gate.
    /// </summary>
    public List<LogLine> Logs { get; }

    /// <summary>
    /// Any State other than "running" counts as terminal, so a newly added in-progress state name
    /// would read as finished.
    /// </summary>
    public bool IsTerminal => State != "running";
}
