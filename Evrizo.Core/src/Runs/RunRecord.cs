namespace Evrizo.Core.Runs;

/// <summary>
/// The outcome of one recorded run, as <see cref="RunRecordSerializer"/> writes it to disk.
/// </summary>
/// <param name="Status">success | failed | cancelled</param>
/// <param name="NodeStatuses">Last status of each node that reported one, by node id.</param>
/// <param name="PortValues">The last value seen on each output port.</param>
/// <param name="Failures">Every node failure, when the run reported them.</param>
/// <param name="Result">The flow result; meaningful only when <paramref name="HasResult"/> is true.</param>
public sealed record RunRecord(
    string RunId,
    string? FlowId,
    string? FlowName,
    string? FlowPath,
    string Status,
    DateTimeOffset StartedAt,
    long ElapsedMs,
    IReadOnlyDictionary<string, string> NodeStatuses,
    IReadOnlyList<PortValueEntry> PortValues,
    string? FailedNodeId,
    IReadOnlyList<NodeFailureEntry>? Failures,
    IReadOnlyCollection<string>? SkippedNodeIds,
    string? Error,
    object? Result,
    bool HasResult);

/// <summary>One output port's value in a run record.</summary>
public sealed record PortValueEntry(string NodeId, string Port, object? Value);

/// <summary>One node failure in a run record.</summary>
public sealed record NodeFailureEntry(string NodeId, string Error);
