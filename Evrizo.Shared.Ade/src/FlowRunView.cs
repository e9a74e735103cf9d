using System;
using System.Collections.Generic;

namespace Evrizo.Shared.Ade;

/// <summary>
/// A flow run's status as a UI sees it, plus the ids a UI needs: who or what started the run,
/// where it failed or paused, its per-node snapshots, its breakpoints and its result.
/// </summary>
public sealed record FlowRunView(string RunId, string Project, string FlowPath, string State)
{
    public string FlowName { get; init; } = "";
    /// <summary>
    /// Defaults to "manual" when the creator sets no other source; TriggerId stays null unless a
    /// trigger started the run.
    /// </summary>
    public string TriggerSource { get; init; } = "manual";
    public string? TriggerId { get; init; }
    public string? TriggeredBySession { get; init; }
    public bool NotifyCoordinator { get; init; }
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset? FinishedAt { get; init; }
    public long? ElapsedMs { get; init; }
    public string? Error { get; init; }
    public string? FailedNodeId { get; init; }
    public string? PausedNodeId { get; init; }
    /// <summary>
    /// Null unless the run is paused; keyed by input name, read together with PausedNodeId.
    /// </summary>
    public Dictionary<string, string>? PausedInputs { get; init; }
    /// <summary>
    /// ResultJson may be null even when HasResult is true, so test this flag rather than
    /// ResultJson.
    /// </summary>
    public bool HasResult { get; init; }
    public string? ResultJson { get; init; }
    /// <summary>
    /// Empty arrays by default so consumers can enumerate Nodes and Breakpoints without null
    /// checks.
    /// </summary>
    public FlowNodeSnapshot[] Nodes { get; init; } = Array.Empty<FlowNodeSnapshot>();
    public string[] Breakpoints { get; init; } = Array.Empty<string>();
    public int LogCount { get; init; }
    /// <summary>
    /// Defaults to zero; a UI can compare it against a value it already saw.
    /// </summary>
    public long OutputRevision { get; init; }
    public Attention Finished { get; init; }
}
