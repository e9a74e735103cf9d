namespace Evrizo.Shared.Ade;

/// <summary>
/// Record equality compares the array members by reference, so two views holding equal but separate
/// arrays are not equal; "immutable" covers only the references, as array contents stay writable.
/// </summary>
public sealed record ProjectView(
    long Revision,
    SessionView[] Sessions,
    Attention[] Waiting,
    int Running,
    int Asking)
{
    public ProviderState? Providers { get; init; }
    public string Project { get; init; } = "";
    /// <summary>
    /// Array defaults give empty, never null, collections when a field is not set.
    /// </summary>
    public string[] ActiveRounds { get; init; } = Array.Empty<string>();
    public FlowRunView[] Flows { get; init; } = Array.Empty<FlowRunView>();
    public FlowTriggerView[] Triggers { get; init; } = Array.Empty<FlowTriggerView>();
    public FlowWatchRule[] FlowWatches { get; init; } = Array.Empty<FlowWatchRule>();
    /// <summary>Coordinator lane state, or null when the feature is off (or on
    /// a pre-coordinator daemon — absent rides in as null, same as Provider).</summary>
    public CoordinatorView? Coordinator { get; init; }
    /// <summary>Emergency brake: when true, every automatic trigger source is
    /// gated off. Manual launches still work. Absent (false) on pre-brake
    /// daemons.</summary>
    public bool AutomationPaused { get; init; }
}
