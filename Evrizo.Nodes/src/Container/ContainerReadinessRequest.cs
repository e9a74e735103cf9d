namespace Evrizo.Nodes.Container;

/// <summary>
/// Settings for polling a container's readiness: runtime CLI, container id, probe kind, probe target,
/// overall timeout and poll interval in seconds.
/// </summary>
internal sealed record ContainerReadinessRequest(
    string Runtime,
    string Cid,
    string Probe,
    string Target,
    int TimeoutSeconds,
    int IntervalSeconds);
