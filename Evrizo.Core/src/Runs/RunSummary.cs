namespace Evrizo.Core.Runs;

/// <summary>
/// The list view of a stored run: enough to show and pick a run without loading its record.
/// </summary>
public sealed record RunSummary(string RunId, string? FlowName, string Status, DateTimeOffset StartedAt, long ElapsedMs);
