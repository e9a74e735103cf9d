namespace Evrizo.Ade.Host;

/// <summary>
/// Run-scoped flow coordination metadata used by the host to decide whether a
/// completed run should auto-publish its sink triples to the owning session.
/// </summary>
/// <param name="RunId">The run identifier assigned by the host or worker.</param>
/// <param name="Project">The project name that owns the flow.</param>
/// <param name="FlowPath">The flow JSON path relative to the project root.</param>
/// <param name="FlowName">The logical flow name or the file-stem fallback.</param>
internal sealed record FlowRunMeta(string RunId, string Project, string FlowPath, string FlowName)
{
    /// <summary>Trigger source label, <c>"manual"</c> by default.</summary>
    public string? TriggerSource { get; init; } = "manual";

    /// <summary>Optional stable trigger identifier.</summary>
    public string? TriggerId { get; init; }

    /// <summary>Optional session identifier that triggered the run.</summary>
    public string? TriggeredBySession { get; init; }

    /// <summary>
    /// Whether the host should publish sink triples when the run completes.
    /// </summary>
    public bool NotifyCoordinator { get; init; }

    /// <summary>
    /// Flow sink node IDs to coordinate for auto-publish.
    /// </summary>
    public HashSet<string> SinkNodeIds { get; init; } = [];
}
