using System;

namespace Evrizo.Shared.Ade;

/// <summary>
/// A flow trigger's definition + bookkeeping, with an <see cref="Id"/> (a UI needs to address a specific
/// trigger to pause/delete it). The bare three-field <see cref="FlowWatchRule"/> stays the
/// (Project, FlowPath, Policy) watch-rule shape.
/// </summary>
public sealed record FlowTriggerView(
    string Id, string Project, string FlowPath, string Kind)
{
    public bool Enabled { get; init; } = true;
    public string Spec { get; init; } = "";
    /// <summary>
    /// Defaults to "skip"; the other accepted values are strings not fixed by this record.
    /// </summary>
    public string Concurrency { get; init; } = "skip";
    public int DebounceMs { get; init; } = 500;
    public int MaxConsecutiveFailures { get; init; } = 5;
    /// <summary>
    /// Starts at zero; compared with MaxConsecutiveFailures, which defaults to 5, alongside
    /// AutoPaused.
    /// </summary>
    public int ConsecutiveFailures { get; init; }
    public bool AutoPaused { get; init; }
    public DateTimeOffset? NextRunUtc { get; init; }
    public DateTimeOffset? LastRunUtc { get; init; }
    public string? LastError { get; init; }
}
