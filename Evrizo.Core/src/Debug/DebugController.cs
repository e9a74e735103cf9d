using System.Reactive.Subjects;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Execution;
using Evrizo.Core.Graph;

namespace Evrizo.Core.Debug;

/// <summary>
/// The debugger of one flow view. Breakpoints persist across runs; pause, continue, step and
/// abort act on the run between <see cref="BeginRun"/> and <see cref="EndRun"/>. Single-node
/// runs execute the node directly, outside the scheduler.
/// </summary>
public sealed class DebugController : IDebugController, IDebugCoordinator
{
    private readonly INodeRegistry _registry;
    private readonly Subject<DebugEvent> _debugEvents = new();
    private readonly Subject<StepMode> _resumes = new();
    private readonly HashSet<string> _breakpoints = new(StringComparer.Ordinal);
    /// <summary>
    /// _gate guards _breakpoints, _runCts and _pausedNode. Events are raised after leaving it, so
    /// subscribers never run under the lock.
    /// </summary>
    private readonly object _gate = new();
    private CancellationTokenSource? _runCts;
    private string? _pausedNode;

    public DebugController(INodeRegistry registry)
    {
        _registry = registry;
    }

    public IObservable<DebugEvent> DebugEvents => _debugEvents;

    public IObservable<StepMode> Resumes => _resumes;

    /// <summary>The node ids with a breakpoint.</summary>
    public IReadOnlyCollection<string> Breakpoints
    {
        // Returns a copy, so callers can enumerate it while breakpoints change.
        get { lock (_gate) return _breakpoints.ToList(); }
    }

    public CancellationToken BeginRun(CancellationToken ct)
    {
        lock (_gate)
        {
            // A new run replaces the previous source. Clearing _pausedNode stops a pause left over
            // from an earlier run from being resumed.
            _runCts?.Dispose();
            _runCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _pausedNode = null;
            return _runCts.Token;
        }
    }

    public void EndRun()
    {
        lock (_gate)
        {
            _pausedNode = null;
            _runCts?.Dispose();
            _runCts = null;
        }
    }

    public void SetBreakpoint(string nodeId, bool enabled)
    {
        lock (_gate)
        {
            if (enabled) _breakpoints.Add(nodeId);
            else _breakpoints.Remove(nodeId);
        }
    }

    public bool IsBreakpointSet(string nodeId)
    {
        lock (_gate) return _breakpoints.Contains(nodeId);
    }

    public bool ShouldPauseBefore(string nodeId) => IsBreakpointSet(nodeId);

    public void OnBreakpointHit(string nodeId, IReadOnlyDictionary<string, object?> inputs)
    {
        // The pause is recorded before the event, so a subscriber that calls Continue from the
        // event finds a paused node.
        lock (_gate) _pausedNode = nodeId;
        _debugEvents.OnNext(new BreakpointHit(nodeId, inputs));
    }

    /// <summary>Resumes a paused run; does nothing when no run is paused.</summary>
    public void Continue() => Resume(StepMode.Continue);

    /// <summary>Runs the paused node and pauses again before the next one.</summary>
    public void StepOver() => Resume(StepMode.OneActivation);

    /// <summary>Cancels the current debugged run, paused or not.</summary>
    public void Abort()
    {
        CancellationTokenSource? cts;
        lock (_gate)
        {
            cts = _runCts;
            _pausedNode = null;
        }
        // With no run there is nothing to cancel and no Aborted event.
        if (cts is null) return;
        // EndRun may have disposed the source in the meantime. In that case no Aborted event is
        // raised.
        try { cts.Cancel(); }
        catch (ObjectDisposedException) { return; }
        _debugEvents.OnNext(new Aborted());
    }

    public async Task<NodeResult> RunSingleAsync(string nodeId, GraphModel graph, ExecutionOptions options,
        IReadOnlyDictionary<string, object?> inputs, CancellationToken ct)
    {
        var node = FindNode(graph, nodeId);
        var messages = inputs.ToDictionary(kv => kv.Key, kv => new Message(kv.Value, MessageMetadata.Empty), StringComparer.Ordinal);
        var parameters = NodeInvocation.ResolveSourceParameters(node, options.Variables);
        return await ExecuteAsync(node, messages, parameters, ct).ConfigureAwait(false);
    }

    /// <summary>Nodes that start or stop processes are not replayed.</summary>
    public async Task<NodeResult> ReplayAsync(string nodeId, GraphModel graph, ExecutionOptions options,
        IReadOnlyDictionary<(string Node, string Port), object?> portValues, CancellationToken ct)
    {
        var node = FindNode(graph, nodeId);
        // The instance is created only to test INonReplayable. ExecuteAsync creates its own.
        if (_registry.Create(node.TypeId) is INonReplayable)
            throw new InvalidOperationException($"Node '{nodeId}' cannot be replayed: running it again would start or stop a process.");
        var messages = GatherSnapshotInputs(nodeId, graph, portValues)
            .ToDictionary(kv => kv.Key, kv => new Message(kv.Value, MessageMetadata.Empty), StringComparer.Ordinal);
        // An unrecorded reference throws, so replay fails before the node runs instead of
        // resolving to nothing. It never returns false.
        bool Recorded(string refNode, string refPort, out object? payload)
        {
            if (!portValues.TryGetValue((refNode, refPort), out payload))
                throw new InvalidOperationException($"Template reference '{{{{{refNode}.{refPort}}}}}' has no recorded value.");
            return true;
        }
        var parameters = node.Parameters.ToDictionary(kv => kv.Key,
            kv => kv.Value is null ? kv.Value! : TemplateResolver.Resolve(kv.Value, options.Variables, Recorded), StringComparer.Ordinal);
        return await ExecuteAsync(node, messages, parameters, ct).ConfigureAwait(false);
    }

    public IReadOnlyDictionary<string, object?> GatherSnapshotInputs(string nodeId, GraphModel graph,
        IReadOnlyDictionary<(string Node, string Port), object?> portValues)
    {
        var inputs = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var c in graph.Connections)
        {
            // Only ports fed by a recorded source value get an input, and the others stay absent.
            // When several connections enter one port, the last one wins.
            if (c.ToNode == nodeId && portValues.TryGetValue((c.FromNode, c.FromPort), out var value))
                inputs[c.ToPort] = value;
        }
        return inputs;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _runCts?.Dispose();
            _runCts = null;
        }
        // Completing both streams after releasing the run tells subscribers no further events
        // follow.
        _debugEvents.OnCompleted();
        _resumes.OnCompleted();
    }

    private void Resume(StepMode mode)
    {
        string? node;
        lock (_gate)
        {
            node = _pausedNode;
            _pausedNode = null;
        }
        // Without a paused node nothing is signalled, so a second Continue emits nothing.
        if (node is null) return;
        // The resume reaches the waiting run before observers hear of it.
        _resumes.OnNext(mode);
        _debugEvents.OnNext(mode == StepMode.Continue ? new Resumed(node) : new Stepped(node));
    }

    /// <summary>Runs the node once; an exception from the node is its failure, cancellation
    /// propagates. A process scope the node opened is released, since no run owns it.</summary>
    private async Task<NodeResult> ExecuteAsync(NodeModel node, IReadOnlyDictionary<string, Message> inputs,
        IReadOnlyDictionary<string, string> parameters, CancellationToken ct)
    {
        var impl = _registry.Create(node.TypeId);
        _debugEvents.OnNext(new DebugActivity(new NodeStarted(node.Id)));
        NodeResult result;
        try
        {
            result = await impl.ExecuteAsync(new NodeExecutionInput(inputs, parameters), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            result = NodeResult.Failure(ex.Message);
        }
        (result.ScopeOp as ScopeOp.Open)?.Dispose();
        return result;
    }

    private static NodeModel FindNode(GraphModel graph, string nodeId) =>
        graph.Nodes.FirstOrDefault(n => n.Id == nodeId)
        ?? throw new ArgumentException($"Node '{nodeId}' is not in the graph.", nameof(nodeId));
}
