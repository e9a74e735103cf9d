using Evrizo.Core.Graph;

namespace Evrizo.Core.Execution;

/// <summary>
/// Runs a graph once. One executor serves one run at a time: <see cref="Events"/> carries the
/// events of whichever run is executing.
/// </summary>
public interface IGraphExecutor
{
    IObservable<ExecutionEvent> Events { get; }

    Task<ExecutionResult> ExecuteAsync(GraphModel graph, ExecutionOptions? options, CancellationToken ct);

    Task<ExecutionResult> ExecuteAsync(GraphModel graph, FlowInvocation? invocation, ExecutionOptions? options, CancellationToken ct);
}
