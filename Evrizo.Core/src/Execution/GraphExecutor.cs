using System.Reactive.Subjects;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Graph;

namespace Evrizo.Core.Execution;

/// <summary>
/// Runs a graph once on the eager scheduler, publishing its events on <see cref="Events"/>.
/// Structural defects surface as <see cref="InvalidGraphException"/> or
/// <see cref="GraphCycleException"/>, bad artifacts as <see cref="FlowInvocationException"/>,
/// a runaway run as <see cref="StepCapExceededException"/> and cancellation as
/// <see cref="OperationCanceledException"/>; node failures end in a Failed result.
/// </summary>
public sealed class GraphExecutor : IGraphExecutor
{
    private readonly INodeRegistry _registry;
    private readonly Subject<ExecutionEvent> _events = new();

    public GraphExecutor(INodeRegistry registry)
    {
        _registry = registry;
    }

    public IObservable<ExecutionEvent> Events => _events;

    public Task<ExecutionResult> ExecuteAsync(GraphModel graph, ExecutionOptions? options, CancellationToken ct) =>
        ExecuteAsync(graph, null, options, ct);

    public async Task<ExecutionResult> ExecuteAsync(GraphModel graph, FlowInvocation? invocation, ExecutionOptions? options, CancellationToken ct)
    {
        var scheduler = new EagerScheduler(graph, _registry, options ?? ExecutionOptions.Default, _events.OnNext,
            MetadataReducers.Default(new MonotonicMessageIdSource()), invocation);
        return await scheduler.RunAsync(ct).ConfigureAwait(false);
    }
}
