using Evrizo.Core.Abstractions;
using Evrizo.Core.Execution;
using Evrizo.Core.Graph;

namespace Evrizo.Core.Debug;

/// <summary>
/// A debugger for flow runs: breakpoints, continue / step / abort for a run started between
/// <see cref="BeginRun"/> and <see cref="EndRun"/> with this debugger as
/// <see cref="ExecutionOptions.Debug"/>, and running one node on its own.
/// </summary>
public interface IDebugController : IDebugCoordinator, IDisposable
{
    IObservable<DebugEvent> DebugEvents { get; }

    /// <summary>Starts a debugged run; the returned token is cancelled by <see cref="Abort"/>
    /// and by <paramref name="ct"/>.</summary>
    CancellationToken BeginRun(CancellationToken ct);

    void EndRun();

    void SetBreakpoint(string nodeId, bool enabled);

    bool IsBreakpointSet(string nodeId);

    void Continue();

    void StepOver();

    void Abort();

    /// <summary>Runs one node with the given input payloads.</summary>
    Task<NodeResult> RunSingleAsync(string nodeId, GraphModel graph, ExecutionOptions options,
        IReadOnlyDictionary<string, object?> inputs, CancellationToken ct);

    /// <summary>Runs one node again with the inputs and references it saw in an earlier run.</summary>
    Task<NodeResult> ReplayAsync(string nodeId, GraphModel graph, ExecutionOptions options,
        IReadOnlyDictionary<(string Node, string Port), object?> portValues, CancellationToken ct);

    /// <summary>The payloads an earlier run left on the outputs wired into the node's inputs.</summary>
    IReadOnlyDictionary<string, object?> GatherSnapshotInputs(string nodeId, GraphModel graph,
        IReadOnlyDictionary<(string Node, string Port), object?> portValues);
}
