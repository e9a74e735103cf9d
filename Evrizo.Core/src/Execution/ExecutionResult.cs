namespace Evrizo.Core.Execution;

/// <summary>One recorded node failure of a run.</summary>
public sealed record NodeFailure(string NodeId, string Error);

/// <summary>
/// The outcome of one run: its status, the last value seen on every output port, the first
/// failure (and all of them), the nodes that were skipped, and the flow's official result.
/// </summary>
public sealed class ExecutionResult
{
    public ExecutionResult(
        ExecutionStatus status,
        IReadOnlyDictionary<(string NodeId, string PortId), object?> terminalPortValues,
        long totalMilliseconds,
        string? errorNode = null,
        string? errorMessage = null,
        IReadOnlyList<(string NodeId, string Error)>? failures = null,
        IReadOnlyCollection<string>? skippedNodeIds = null,
        object? officialResult = null,
        bool hasOfficialResult = false)
    {
        Status = status;
        PortValues = terminalPortValues;
        ElapsedMs = totalMilliseconds;
        FailedNodeId = errorNode;
        Error = errorMessage;
        Failures = failures?.Select(f => new NodeFailure(f.NodeId, f.Error)).ToList();
        SkippedNodeIds = skippedNodeIds;
        Result = officialResult;
        HasResult = hasOfficialResult;
    }

    public ExecutionStatus Status { get; }

    /// <summary>The last payload committed on each (node, output port).</summary>
    public IReadOnlyDictionary<(string NodeId, string PortId), object?> PortValues { get; }

    public long ElapsedMs { get; }

    /// <summary>The node of the first recorded failure, when the run failed.</summary>
    public string? FailedNodeId { get; }

    public string? Error { get; }

    /// <summary>Every recorded failure in the order it happened; null when there was none.</summary>
    public IReadOnlyList<NodeFailure>? Failures { get; }

    /// <summary>Nodes that never ran because every path into them was ruled out; null when none.</summary>
    public IReadOnlyCollection<string>? SkippedNodeIds { get; }

    /// <summary>The payload of flow.result, when it resolved.</summary>
    public object? Result { get; }

    public bool HasResult { get; }
}
