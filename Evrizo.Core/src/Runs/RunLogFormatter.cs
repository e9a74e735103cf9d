using Evrizo.Core.Execution;

namespace Evrizo.Core.Runs;

/// <summary>
/// One human-readable line derived from a lifecycle event.
/// </summary>
/// <param name="Level">info | warn | error</param>
/// <param name="NodeId">the node the line is about, when it is about one</param>
/// <param name="Message">the rendered message</param>
public sealed record RunLogRow(string Level, string? NodeId, string Message);

/// <summary>
/// Turns lifecycle events into readable log lines.
/// </summary>
public static class RunLogFormatter
{
    /// <summary>
    /// The rows an event renders to: one for most events, none for events without a log phrasing, and for
    /// NodeCompleted the completion row followed by one row per <c>NodeResult.Warnings</c> entry.
    /// </summary>
    public static IReadOnlyList<RunLogRow> Format(ExecutionEvent e) => e switch
    {
        NodeStarted s => [new RunLogRow("info", s.NodeId, $"node {s.NodeId} started")],
        NodeCompleted c => Completed(c),
        NodeFailed f => [new RunLogRow("error", f.NodeId, $"node {f.NodeId} failed: {f.Error}")],
        NodeStatusReported s => [new RunLogRow("info", s.NodeId, $"node {s.NodeId}: {s.Status}")],
        ScopeTeardownStarted s => [new RunLogRow("info", null, $"scope '{s.ScopeId}' teardown started ({s.Reason})")],
        ScopeTeardownCompleted c => [new RunLogRow("info", null, $"scope '{c.ScopeId}' teardown completed")],
        ScopeTeardownFailed f => [new RunLogRow("error", null, $"scope '{f.ScopeId}' teardown FAILED: {f.Error}")],
        GraphCompleted g => [new RunLogRow("info", null, $"graph completed: {(g.Result.Status == ExecutionStatus.Success ? "success" : "failed")} ({g.Result.ElapsedMs}ms)")],
        _ => []
    };

    /// <summary>
    /// The completion line plus one warning line per <see cref="NodeResult.Warnings"/> entry.
    /// </summary>
    private static IReadOnlyList<RunLogRow> Completed(NodeCompleted c)
    {
        var rows = new List<RunLogRow>
        {
            new("info", c.NodeId, $"node {c.NodeId} completed ({c.ElapsedMs}ms)")
        };

        // Warnings may be null or empty. Both give only the completion row.
        var warnings = c.Result.Warnings;
        if (warnings is { Count: > 0 })
        {
            foreach (var warning in warnings)
            {
                // Each warning keeps the node id, so these rows filter with the node they belong
                // to.
                rows.Add(new RunLogRow("warn", c.NodeId, $"node {c.NodeId}: {warning}"));
            }
        }

        return rows;
    }
}
