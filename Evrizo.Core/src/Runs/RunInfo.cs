namespace Evrizo.Core.Runs;

/// <summary>
/// Caller-supplied identity of a run and its flow, copied into the run record.
/// </summary>
public sealed record RunInfo(string RunId, string? FlowId, string? FlowName, string? FlowPath);
