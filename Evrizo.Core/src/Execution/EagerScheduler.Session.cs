using Evrizo.Core.Abstractions;
using Evrizo.Core.Graph;

namespace Evrizo.Core.Execution;

/// <summary>
/// Session (serve) mode: the graph's trigger sources run on their own loops and post their
/// firings; each firing starts one logical run. Logical runs execute one after another on the
/// same scheduler: a firing that arrives while a run is in flight waits in a bounded queue, and
/// a run's state is cleared before the next one starts. Each logical run ends with its own
/// <see cref="GraphCompleted"/>. The session ends when every live source has finished and no
/// firing is waiting, or when a stop is requested: a graceful stop lets the current run and the
/// waiting firings finish, an immediate stop cancels the current run and drops the rest.
/// </summary>
internal sealed partial class EagerScheduler
{
    /// <summary>Firings that may wait for the current logical run before the session is
    /// declared overloaded.</summary>
    internal const int MaxPendingFirings = 1024;

    private readonly HashSet<string> _sourceNodeIds = new();
    private readonly HashSet<string> _liveSources = new();
    private readonly Queue<TriggerEmitted> _pendingFirings = new();
    private readonly GraphModel? _sessionGraph;
    private readonly bool _session;
    private bool _runActive;
    private bool _stopRequested;
    private bool _hardStopRequested;
    private bool _overloaded;
    private CancellationToken _ownerToken;
    private System.Diagnostics.Stopwatch _runWatch = new();
    private ExecutionResult? _lastRunResult;

    /// <summary>Session mode: source node types resolve through <paramref name="sources"/>.</summary>
    public EagerScheduler(GraphModel graph, INodeRegistry registry, ExecutionOptions options,
        System.Action<ExecutionEvent> emit, MetadataReducers reducers, ITriggerSourceRegistry sources)
        : this(graph, new SessionNodeRegistry(registry, sources), options, emit, reducers, (FlowInvocation?)null)
    {
        if (_entryNodeId is not null)
            throw new InvalidGraphException(
                $"Flow input '{_entryNodeId}' cannot be served: a served flow starts from its trigger sources.");
        _session = true;
        _sessionGraph = graph;
    }

    /// <summary>Posts an event from outside the owner thread (a source firing, a source's end,
    /// a stop request).</summary>
    public void PostExternal(SchedulerEvent ev) => _mailbox.Writer.TryWrite(ev);

    /// <summary>
    /// Names the sources that will run, before the loop starts, so the session lasts until each
    /// has reported its end. Their graph shape is checked here, since only the caller knows
    /// which sources are live.
    /// </summary>
    public void SeedLiveSources(IReadOnlyList<string> typeIds, IReadOnlyList<string> nodeIds)
    {
        for (int i = 0; i < nodeIds.Count; i++)
        {
            if (!_sourceNodeIds.Contains(nodeIds[i]))
                throw new InvalidGraphException($"Node '{nodeIds[i]}' ('{typeIds[i]}') is not a trigger source of this flow.");
        }
        var merges = _nodesById.Values.Where(n => _registry.Create(n.TypeId) is IOwnerInlineMerge).Select(n => n.Id).ToHashSet();
        SourceValidation.Validate(_sessionGraph!, nodeIds.ToHashSet(), merges);
        _liveSources.UnionWith(nodeIds);
    }

    private void OnTriggerEmitted(TriggerEmitted firing)
    {
        if (_stopRequested || _overloaded || !_sourceNodeIds.Contains(firing.SourceNodeId)) return;
        _pendingFirings.Enqueue(firing);
        if (_pendingFirings.Count <= MaxPendingFirings) return;
        _overloaded = true;
        _pendingFirings.Clear();
        if (_runActive) HardStopCore();
    }

    /// <summary>A source's loop ended; a fault is reported at the source and the other sources
    /// keep running.</summary>
    private void OnSourceEnded(string sourceNodeId, string? error)
    {
        _liveSources.Remove(sourceNodeId);
        if (error is not null) _emit(new NodeFailed(sourceNodeId, error, 0));
    }

    private void OnStopRequested(bool graceful)
    {
        _stopRequested = true;
        if (graceful) return;
        _hardStopRequested = true;
        _pendingFirings.Clear();
        if (_runActive) HardStopCore();
    }

    /// <summary>
    /// Called whenever the ledger reaches zero: ends the logical run that was in flight and
    /// starts the next waiting firing. Returns whether the session goes on waiting for events.
    /// </summary>
    private bool SessionContinues()
    {
        if (!_session) return false;
        while (true)
        {
            if (_runActive) EndLogicalRun();
            if (_overloaded || _stepCapTripped || _hardStopRequested) return false;
            if (_pendingFirings.Count == 0) return !_stopRequested && _liveSources.Count > 0;
            StartLogicalRun(_pendingFirings.Dequeue());
            AdmitReadyActivations();
            if (_paused || !_ledger.IsZero) return true;
        }
    }

    private void StartLogicalRun(TriggerEmitted firing)
    {
        ResetRunState();
        _runActive = true;
        _runWatch = System.Diagnostics.Stopwatch.StartNew();
        // The sources that did not fire rule their branches out, as flow.input does with an
        // artifact that was not supplied.
        foreach (var other in _sourceNodeIds.Where(id => id != firing.SourceNodeId))
        {
            foreach (var p in _nodesById[other].Outputs) MarkOutputRoutedSkip(other, p.Name, Correlation.None);
            _outcomes.Record(other, Correlation.None, BranchOutcome.RoutedSkip, null);
        }

        var node = _nodesById[firing.SourceNodeId];
        _emit(new NodeStarted(node.Id));
        var outputs = new Dictionary<string, IReadOnlyList<Message>>(StringComparer.Ordinal);
        int filled = 0, parked = 0;
        foreach (var p in node.Outputs)
        {
            var msg = firing.Msg with { Metadata = StripCorrelationFrames(firing.Msg.Metadata).With("msg:seq", _nextSeq++) };
            var (f, k) = CommitMessage(node.Id, p.Name, msg, Correlation.None);
            filled += f;
            parked += k;
            outputs[p.Name] = new[] { msg };
        }
        _ledger.RouteSeedCommitted(filled, parked);
        _outcomes.Record(node.Id, Correlation.None, BranchOutcome.Produced, null);
        _emit(new NodeCompleted(node.Id, NodeResult.Of(outputs), 0));
    }

    private void EndLogicalRun()
    {
        _runActive = false;
        bool sessionStop = _overloaded || _stepCapTripped || _hardStopRequested;
        if (!sessionStop)
            _lastRunResult = Complete(_runWatch, _outcomes.Failures.Count > 0 ? ExecutionStatus.Failed : ExecutionStatus.Success);
        // A run stopped by its own failure leaves the scheduler stopping and its token
        // cancelled; the next run starts from a fresh one.
        if (_stopping && !sessionStop)
        {
            _stopping = false;
            _runCts?.Dispose();
            _runCts = CancellationTokenSource.CreateLinkedTokenSource(_ownerToken);
        }
    }

    private void ResetRunState()
    {
        _store.Clear();
        _readiness.Clear();
        _outcomes.Clear();
        foreach (var set in _activeCorrelations.Values)
        {
            set.Clear();
            set.Add(Correlation.None);
        }
        _routedSkipOutputs.Clear();
        _mergeForwarded.Clear();
        _retriesRemaining.Clear();
        _retryReady.Clear();
        ClearLoopState();
        foreach (var q in _edges.Values)
            while (q.TryDequeueMatching(_ => true, out _)) { }
        _parked.Clear();
        _resultResolved = false;
        _officialResult = null;
        _activations = 0;
    }

    private ExecutionResult SessionResult() =>
        _lastRunResult ?? new ExecutionResult(ExecutionStatus.Success, new Dictionary<(string NodeId, string PortId), object?>(), 0);
}
