using System.Collections.Concurrent;
using Evrizo.Core.Runs;

namespace Evrizo.Mcp.Runs;

/// <summary>
/// The server's view of flow runs: those in progress in this process, and the finished runs the
/// run snapshot store holds.
/// </summary>
public sealed class RunManager(IRunSnapshotStore store)
{
    private readonly ConcurrentDictionary<string, RunHandle> _runs = new(StringComparer.Ordinal);

    /// <summary>Runs in this process that have not reached a terminal state.</summary>
    public int RunningCount => _runs.Values.Count(run =>
    {
        lock (run.Gate)
            return !run.IsTerminal;
    });

    /// <summary>The stored record of a finished run; null when the store has none.</summary>
    public Task<RunRecord?> GetRecordAsync(string runId, CancellationToken ct) => store.GetAsync(runId, ct);

    /// <summary>
    /// The last value each output port carried in a stored run; null when the run is unknown or
    /// recorded no port value, so there is nothing to replay from.
    /// </summary>
    public async Task<IReadOnlyDictionary<(string Node, string Port), object?>?> GetReplayPortValuesAsync(
        string runId, CancellationToken ct)
    {
        var values = await store.GetPortValuesAsync(runId, ct);
        return values is { Count: > 0 } ? values : null;
    }
}
