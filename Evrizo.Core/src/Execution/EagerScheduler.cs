using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Channels;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Debug;
using Evrizo.Core.Graph;
using Evrizo.Core.Validation;

namespace Evrizo.Core.Execution;

/// <summary>
/// The one eager scheduler serving Iterative, Scaled, and Debug. Iterative is a configuration
/// (DoP=1); no iterations vector, no fixed point, no BFS level processing.
/// Event-driven: a node runs when its messages and DoP slot are available, not when a level
/// gets there.
/// </summary>
internal sealed partial class EagerScheduler
{
    private readonly INodeRegistry _registry;
    private readonly ExecutionOptions _options;
    private readonly System.Action<ExecutionEvent> _emit;
    private readonly MetadataReducers _reducers;
    private readonly IClock _clock;
    private string? _entryNodeId;   // flow.input — its Start is the seeding step; Body never runs
    private string? _resultNodeId;  // flow.result — at most one per flow
    private object? _officialResult; // its payload
    private bool _resultResolved;   // "result resolves at most once"
    private readonly FlowInvocation _invocation;
    private readonly Dictionary<string, NodeModel> _nodesById;
    private readonly IReadOnlyDictionary<(string ToNode, string ToPort), ConnectionModel> _connectionsByInput;
    private readonly LoopValidation _loops;
    private readonly SemaphoreSlim _permits;
    private readonly Channel<SchedulerEvent> _mailbox = Channel.CreateUnbounded<SchedulerEvent>(
        new UnboundedChannelOptions { SingleReader = true });
    private readonly PortValueStore _store = new();
    private readonly ReadinessTracker _readiness;
    private readonly QuiescenceLedger _ledger = new();
    private readonly ScopeLedger _scopeLedger = new(); // LIFO close-the-open-scope
    private readonly List<Task<ScopeTeardownResult>> _pendingTeardowns = new(); // bounded teardown wait
    private IReadOnlyList<ScopeTeardownResult> _lastDrain = Array.Empty<ScopeTeardownResult>(); // terminal-drain results, emitted then cleared
    private readonly OutcomeMap _outcomes = new();
    private readonly Dictionary<string, HashSet<Correlation>> _activeCorrelations = new();
    private long _nextActivationId;
    private long _nextSeq;
    private long _nextPartsId;
    private long _activations;

    // Stop latch (first terminal condition wins — handlers no-op once stopping) and StepCap
    // tripped-state so a trip on a stopping scheduler faults the run rather than reporting success.
    private bool _stopping;
    private bool _stepCapTripped;
    private CancellationTokenSource? _runCts;

    // ---- debug ----
    private readonly IDebugCoordinator? _debug;
    private readonly IDisposable? _resumeSub;
    private bool _paused;
    private bool _stepArmed;
    private string? _pausedNode;
    private string? _resumePast;
    private readonly List<SchedulerEvent> _pausedBuffer = new();

    // ---- timers (timer wakeup + hard-stop cleanup) ----
    private readonly Dictionary<TimerId, ArmedTimer> _armedTimers = new();
    private readonly HashSet<(string nodeId, Correlation ac)> _armedActivations = new(); // pending-wakeup state
    private long _nextTimerId;

    // ---- edge topology ----
    private readonly Dictionary<EdgeId, EdgeQueue> _edges = new();
    private readonly Dictionary<EdgeId, EdgeTarget> _edgeTarget = new();
    private readonly Dictionary<string, List<EdgeId>> _outgoingByNode = new(); // admission test
    private readonly Dictionary<(string NodeId, string Port), List<EdgeId>> _edgeByOutput = new();
    private readonly Dictionary<(string NodeId, string Port), EdgeId> _edgeByInput = new();
    private readonly Dictionary<(string NodeId, string Port), List<string>> _templateConsumers = new();

    private readonly Dictionary<ActivationId, InFlight> _inFlight = new();
    private readonly List<(EdgeId Edge, Message Msg)> _parked = new();
    private readonly Dictionary<(string NodeId, Correlation Ac), int> _retriesRemaining = new();
    private readonly Queue<RetryReady> _retryReady = new();

    // ---- loops + timers + routing ----
    private readonly HashSet<string> _looperNodeIds = new();
    private readonly Dictionary<string, LoopInstanceTable> _loopTables = new();
    private readonly HashSet<string> _timerNodeIds = new();                   // owner-inline timer nodes
    private readonly Dictionary<string, TimerSpec> _timerSpecs = new();
    private readonly HashSet<(string NodeId, string Port)> _routingOutputs = new(); // flow-or-route: empty output is routed-skip
    private readonly HashSet<(string NodeId, string Port)> _scatterOutputs = new();  // flow-or-scatter: empty array is a valid parts source
    private readonly HashSet<string> _tolerateMissingNodeIds = new();
    private readonly HashSet<(string NodeId, string Port, Correlation McAtEmission)> _routedSkipOutputs = new();

    // ---- non-blocking merge + gather mode ----
    // Looper-style per-node park queues.
    private readonly Dictionary<string, List<(EdgeId, Message)>> _looperParked = new();
    private readonly HashSet<string> _nonBlockingMergeNodeIds = new();
    private readonly HashSet<string> _gatherMergeNodeIds = new();
    private readonly HashSet<string> _anyOfWorkerNodeIds = new(); // ordinary AnyOf worker (no back-edge accept) under consumer DoP
    private readonly Dictionary<string, HashSet<Correlation>> _mergeForwarded = new();
    private readonly Dictionary<string, GatherTable> _gatherTables = new();

    // Body worker tasks, tracked so a cancel can settle them without leaving an orphan worker.
    private readonly HashSet<Task> _outstandingWorkers = new();

    public EagerScheduler(GraphModel graph, INodeRegistry registry, ExecutionOptions options,
        System.Action<ExecutionEvent> emit, MetadataReducers reducers, FlowInvocation? invocation = null)
    {
        _registry = registry;
        _options = options;
        _emit = emit;
        _reducers = reducers;
        _clock = options.Clock;
        _invocation = invocation ?? FlowInvocation.Empty;
        _debug = options.Debug;
        // Resume requests arrive on the debugger's thread, so they are posted to the mailbox and
        // handled on the owner thread like every other event rather than touching scheduler state
        // directly.
        _resumeSub = _debug?.Resumes.Subscribe(mode => _mailbox.Writer.TryWrite(new DebugResume(mode)));

        _nodesById = graph.Nodes.ToDictionary(n => n.Id);
        _connectionsByInput = NodeInvocation.ConnectionsByInput(graph);
        if (options.MaxDegreeOfParallelism <= 0)
            throw new InvalidGraphException(
                $"MaxDegreeOfParallelism must be > 0 (was {options.MaxDegreeOfParallelism}).");
        if (options.StepCap <= 0)
            throw new InvalidGraphException($"StepCap must be > 0 (was {options.StepCap}).");
        _permits = new SemaphoreSlim(options.MaxDegreeOfParallelism);

        var contractErrors = ContractValidation.Validate(graph, registry);
        if (contractErrors.FirstOrDefault(f => f.Severity == DiagnosticSeverity.Error) is { } cErr)
            throw new InvalidGraphException($"Contract defect ({cErr.Code}): {cErr.Message}");
        _loops = new LoopValidation(graph, registry);
        var scopeFindings = ScopeAnalysis.Analyze(graph, registry, LoopValidation.Analyze(graph, registry)).Findings;
        if (scopeFindings.Count > 0)
            throw new InvalidGraphException(
                $"Scope defect ({scopeFindings[0].Kind}, scopeId '{scopeFindings[0].ScopeId}'): {scopeFindings[0].Detail}");

        foreach (var n in graph.Nodes)
        {
            var impl = _registry.Create(n.TypeId);
            if (impl is IFlowEntry) { _entryNodeId = n.Id; continue; }
            if (impl is TriggerSourceNode) { _sourceNodeIds.Add(n.Id); continue; }
            if (impl is IFlowResult) _resultNodeId = n.Id;
            var policy = impl.ActivationFor(n.Inputs, n.Parameters);
            if (policy.Kind == ActivationKind.AnyOf && n.Inputs.Any(p => p.AcceptsBackEdge))
            {
                _looperNodeIds.Add(n.Id);
                _loopTables[n.Id] = new LoopInstanceTable(n.Id);
            }
            if (policy.TolerateMissing) _tolerateMissingNodeIds.Add(n.Id);
            if (impl.Timer is { } ts) { _timerNodeIds.Add(n.Id); _timerSpecs[n.Id] = ts; }
            foreach (var rp in impl.RoutingOutputs) _routingOutputs.Add((n.Id, rp));
            foreach (var sp in impl.ScatterOutputs) _scatterOutputs.Add((n.Id, sp));
            if (impl is IOwnerInlineMerge inlineMerge)
                switch (inlineMerge.ResolveMergeMode(n.Parameters))
                {
                    case MergeMode.NonBlocking:
                        _nonBlockingMergeNodeIds.Add(n.Id);
                        break;
                    case MergeMode.Gather:
                        _gatherMergeNodeIds.Add(n.Id);
                        _gatherTables[n.Id] = new GatherTable();
                        break;
                }
            if (policy.Kind == ActivationKind.AnyOf && !IsAnyOfOwnerInline(n.Id))
                _anyOfWorkerNodeIds.Add(n.Id);
        }

        BuildEdges(graph);
        _readiness = BuildReadiness(graph);

        foreach (var id in _nodesById.Keys) _activeCorrelations[id] = new HashSet<Correlation> { Correlation.None };
        GraphTopology.Sort(_nodesById.Keys, DependencyEdges(graph));
    }

    /// <summary>Forward dependency edges: every connection except those into a back-edge port,
    /// plus template references from the referenced node to each consumer.</summary>
    private IEnumerable<(string From, string To)> DependencyEdges(GraphModel graph)
    {
        foreach (var c in graph.Connections)
        {
            var port = _nodesById[c.ToNode].Inputs.FirstOrDefault(p => p.Name == c.ToPort);
            if (port is null || !port.AcceptsBackEdge) yield return (c.FromNode, c.ToNode);
        }
        foreach (var ((refNode, _), consumers) in _templateConsumers)
            foreach (var consumer in consumers)
                yield return (refNode, consumer);
    }

    private void BuildEdges(GraphModel graph)
    {
        int nextEdge = 0;
        foreach (var c in graph.Connections)
        {
            var id = new EdgeId(nextEdge++);
            var source = _nodesById[c.FromNode].Outputs.First(p => p.Name == c.FromPort);
            int capacity = c.CapacityOverride ?? _options.EdgeCapacity;
            if (capacity <= 0)
                throw new InvalidGraphException($"Edge {c.Id} capacity must be > 0 (was {capacity}).");
            if (source.MaxBurst > capacity)
                throw new InvalidGraphException(
                    $"Edge {c.Id}: source port '{c.FromNode}.{c.FromPort}' MaxBurst {source.MaxBurst} > capacity {capacity}.");
            _edges[id] = new EdgeQueue(id, capacity, source.MaxBurst);
            _edgeTarget[id] = new EdgeTarget(c.ToNode, c.ToPort);
            if (!_edgeByOutput.TryGetValue((c.FromNode, c.FromPort), out var byOutput))
                _edgeByOutput[(c.FromNode, c.FromPort)] = byOutput = new List<EdgeId>();
            byOutput.Add(id);
            _edgeByInput[(c.ToNode, c.ToPort)] = id;
            if (!_outgoingByNode.TryGetValue(c.FromNode, out var outgoing))
                _outgoingByNode[c.FromNode] = outgoing = new List<EdgeId>();
            outgoing.Add(id);
        }
    }

    private ReadinessTracker BuildReadiness(GraphModel graph)
    {
        var nodeIds = _nodesById.Keys.ToHashSet();
        var readiness = new List<NodeReadiness>();
        foreach (var node in graph.Nodes)
        {
            if (node.Id == _entryNodeId) continue;
            var connected = node.Inputs
                .Where(p => _connectionsByInput.ContainsKey((node.Id, p.Name)))
                .Select(p => p.Name)
                .ToList();
            var templateRefs = new List<(string, string)>();
            foreach (var value in node.Parameters.Values)
            {
                if (value is null) continue;
                foreach (var (refNode, refPort) in TemplateResolver.ExtractReferences(value))
                {
                    if (!nodeIds.Contains(refNode)) continue;
                    if (!templateRefs.Contains((refNode, refPort))) templateRefs.Add((refNode, refPort));
                    if (!_templateConsumers.TryGetValue((refNode, refPort), out var consumers))
                        _templateConsumers[(refNode, refPort)] = consumers = new List<string>();
                    consumers.Add(node.Id);
                }
            }
            var policy = _registry.Create(node.TypeId).ActivationFor(node.Inputs, node.Parameters);
            var connectedSet = connected.ToHashSet();
            var anyOfPorts = policy.Kind == ActivationKind.AnyOf
                ? policy.Ports.Where(connectedSet.Contains).ToList()
                : new List<string>();
            readiness.Add(new NodeReadiness(node.Id, policy.Kind, connected, anyOfPorts, templateRefs, policy.TolerateMissing));
        }
        return new ReadinessTracker(readiness);
    }

    // ---- main entry ----

    public async Task<ExecutionResult> RunAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        _ownerToken = ct;
        _runCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var overall = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            SeedInvocation();
            AdmitReadyActivations();
            // If seeding and the first admission pass launched nothing and no work is counted, no
            // event will ever arrive, so waiting on the mailbox would hang; the run finishes here
            // instead, Failed when that pass recorded a failure.
            if (!_paused && _ledger.IsZero && !SessionContinues())
                return _session ? SessionResult() : Complete(overall, _outcomes.Failures.Count > 0 ? ExecutionStatus.Failed : ExecutionStatus.Success);
            while (await _mailbox.Reader.WaitToReadAsync(ct).ConfigureAwait(false))
            {
                while (_mailbox.Reader.TryRead(out var ev))
                {
                    // While paused, every event except a resume is held in arrival order and
                    // replayed by OnDebugResume, so completions are not lost and nothing new is
                    // admitted during the pause.
                    if (_paused && ev is not DebugResume) { _pausedBuffer.Add(ev); continue; }
                    Apply(ev);
                }
                // Admission runs once per drained batch, not per event. The loop ends only when
                // the ledger reaches zero, meaning no queued, parked, in-flight, armed, retrying
                // or open loop or gather work remains.
                if (!_paused) { AdmitReadyActivations(); if (!_paused && _ledger.IsZero && !SessionContinues()) break; }
            }

            // Scopes are drained before the step-cap check so that spawned processes are torn down
            // even when the run is about to fault on the cap.
            await DrainScopesOnce("quiescence").ConfigureAwait(false);
            // A cap trip latches the stop and lets the mailbox go quiet, and it surfaces as an
            // exception here rather than as a Failed result.
            if (_stepCapTripped) throw new StepCapExceededException(_options.StepCap);
            if (_overloaded) throw new SessionOverloadException(MaxPendingFirings);

            // Bounded final wait so no teardown drain is still running when the scheduler returns.
            await AwaitPendingTeardownsAsync().ConfigureAwait(false);
            // On this path, any recorded failure makes the run Failed, even if the flow.result
            // resolved.
            if (_session) return SessionResult();
            return Complete(overall, _outcomes.Failures.Count > 0 ? ExecutionStatus.Failed : ExecutionStatus.Success);
        }
        catch (ExactlyOneViolationException)
        {
            // HardStopCore only flips flags and cancels the token. Body workers may still be
            // running and may still post events.
            HardStopCore();      // synchronous flag-only — workers may still be alive
            // Workers must settle first, so that an Open scope they hand back is pushed onto the
            // scope ledger before the drain reads it. Otherwise its process would escape teardown.
            await SettleInFlightOnCancel().ConfigureAwait(false); // settle (timeout-bounded) BEFORE draining
            await DrainScopesOnce("invariant-violation").ConfigureAwait(false);
            throw;
        }
        catch (OperationCanceledException)
        {
            HardStopCore();      // synchronous flag-only — workers may still be alive
            await SettleInFlightOnCancel().ConfigureAwait(false); // settle (timeout-bounded) BEFORE draining
            await DrainScopesOnce("cancel").ConfigureAwait(false);
            throw;
        }
        finally
        {
            // This runs on every exit, including exceptions not caught above, such as a
            // StepCapExceededException or a FlowInvocationException.
            await AwaitPendingTeardownsAsync().ConfigureAwait(false);
            // DrainScopesOnce runs again here on every exit path, so an exception that bypassed
            // the catch blocks still gets its open scopes drained, tagged "owner-fault".
            await DrainScopesOnce("owner-fault").ConfigureAwait(false);
            _resumeSub?.Dispose();
            _runCts?.Dispose();
        }
    }

    private void AdmitReadyActivations()
    {
        if (_session && !_runActive) return; // a session admits work only inside a logical run
        while (_retryReady.Count > 0)
        {
            if (_stopping) return;
            // Wait(0) never blocks the owner thread. A retry keeps its place at the head of the
            // queue.
            if (!_permits.Wait(0)) return; // no free slot — retry stays queued until one frees
            _activations++;
            // The permit was taken for an activation that will not run, so it is given back before
            // the stop.
            if (_activations > _options.StepCap && !_stopping) { _permits.Release(); TripStepCap(); return; }
            var r = _retryReady.Dequeue();
            // One step per retried activation; retire the table row now that the retry is admitted.
            _ledger.FireRetry();
            RelaunchForRetry(r);
        }

        // The inline handlers feed each other. An impossible resolution can unblock a merge, and a
        // looper "done" can unblock a timer. They repeat until one full round makes no progress.
        bool progress;
        do
        {
            progress = false;
            if (ResolveImpossibleToFixedPoint()) progress = true;
            if (_stopping) return;
            if (DrainReadyLoopers()) progress = true;            // inline
            if (_stopping) return;
            if (DrainReadyTimers()) progress = true;             // inline — never calls LaunchNode
            if (_stopping) return;
            if (DrainReadyMerges()) progress = true;             // inline
            if (_stopping) return;                               // don't launch more work past a hard-stop
        } while (progress);

        // The inline-handled kinds skipped below never take a DoP permit. Only the nodes that
        // remain run as Body workers.
        foreach (var node in _nodesById.Values)
        {
            if (node.Id == _entryNodeId) continue;                       // flow.input: its Start is the seeding step, never Body
            if (_sourceNodeIds.Contains(node.Id)) continue;              // trigger source: seeded by its firings, never Body
            if (_looperNodeIds.Contains(node.Id)) continue;              // looper dispatch is inline, never LaunchNode
            if (_timerNodeIds.Contains(node.Id)) continue;               // owner-inline timer dispatch
            if (_nonBlockingMergeNodeIds.Contains(node.Id)) continue;    // merge evaluation is inline, never LaunchNode
            if (_gatherMergeNodeIds.Contains(node.Id)) continue;         // gather positioning is inline, never LaunchNode
            // The list is snapshotted because launching and resolving call EnsureActive, which can
            // add correlations to this set mid-iteration.
            foreach (var corr in _activeCorrelations[node.Id].ToList())
            {
                // Outcomes and in-flight records are keyed by the activation correlation, which
                // drops the node's own loop frame. A looper's body sees the same activation across
                // the frame it emits.
                var ac = corr.WithoutSelf(node.Id);
                if (_outcomes.Has(node.Id, ac) || IsInFlight(node.Id, ac)) continue;
                if (_stopping) return;                                     // re-check mid-loop (fault path inside)
                bool ready = _readiness.IsNodeReady(node.Id, corr);
                // A fail-loud candidate is launched even though it is not ready, so the node
                // itself reports the missing input as a fault instead of silently being skipped.
                if (!ready && !_readiness.IsFailLoudCandidate(node.Id, corr)) continue;
                if (!AdmissionTestPasses(node)) continue; // back-pressure
                // Debug pause point: before a ready node's LaunchNode, unless this node is the
                // one a Resume just passed — that one runs once, never re-paused.
                if (_debug is not null && !_paused)
                {
                    // The node that the last Resume paused on runs once without re-checking
                    // breakpoints; otherwise it would pause again forever.
                    if (node.Id == _resumePast) { _resumePast = null; }
                    else if (_stepArmed || _debug.ShouldPauseBefore(node.Id))
                    {
                        _stepArmed = false;
                        _paused = true;
                        _pausedNode = node.Id;
                        _debug.OnBreakpointHit(node.Id, PeekInputs(node, corr));
                        return;
                    }
                }
                // The loop returns rather than continues: once no slot is free, no later node can
                // get one either, and the next completion event re-runs admission.
                if (!_permits.Wait(0)) return; // no free slot — defer; stop dispatching entirely this admission cycle.
                LaunchNode(node, corr, ac);
            }
        }
    }

    /// <summary>Owner-inline AnyOf classification — the looper, the non-blocking merge, or the
    /// gather merge. These run as inline DrainReady* handlers on the owner thread without ever
    /// acquiring a DoP permit.</summary>
    private bool IsAnyOfOwnerInline(string nodeId) =>
        _looperNodeIds.Contains(nodeId) || _nonBlockingMergeNodeIds.Contains(nodeId) || _gatherMergeNodeIds.Contains(nodeId);

    // ---- admission test ----

    private bool AdmissionTestPasses(NodeModel node)
    {
        if (!_outgoingByNode.TryGetValue(node.Id, out var outEdges)) return true;
        foreach (var e in outEdges)
        {
            var q = _edges[e];
            // Each outgoing edge must have room for a full burst of the source port. For example,
            // with capacity 4 and MaxBurst 3, one queued message leaves 3 free slots and passes,
            // while two queued leave 2 and block. Since BuildEdges enforces MaxBurst ≤ capacity,
            // an empty edge always passes.
            if (q.FreeSlots < q.MaxBurst) return false;
        }
        return true;
    }

    private void LaunchNode(NodeModel node, Correlation mc, Correlation ac)
    {
        // The id is consumed even when the cap trips below, so activation ids are unique but not
        // contiguous.
        var actId = new ActivationId(_nextActivationId++);
        _activations++;
        // The permit was acquired by the caller. Releasing it here keeps one release per acquire,
        // because no worker will run to release it.
        if (_activations > _options.StepCap && !_stopping) { _permits.Release(); TripStepCap(); return; }
        // Dequeue restricted to THIS activation's correlation.
        var dequeued = new Dictionary<string, Message>();
        int consumed = 0;
        // Each input port takes at most one message, and only one matching this activation's
        // correlation, so messages for other correlations stay queued for their own activations.
        foreach (var p in node.Inputs)
        {
            if (InboundEdge(node.Id, p.Name) is not { } edge) continue;
            if (_edges[edge].TryDequeueMatching(m => MatchesActivation(m, node.Id, ac), out var probe))
            { dequeued[p.Name] = probe!; consumed++; PostCommitProgressed(edge); }
        }
        // The ledger moves `consumed` messages from queued to in-flight. Ports with nothing to
        // dequeue add nothing.
        _ledger.Launch(consumed);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The record exists before gathering, so a gather or resolve failure posting
        // ActivationFaulted still finds this id in OnFaulted.
        _inFlight[actId] = new InFlight(node.Id, mc, ac, sw, EmptyInputs);
        _emit(new NodeStarted(node.Id));

        IReadOnlyDictionary<string, Message> inputs;
        IReadOnlyDictionary<string, string> parameters;
        try
        {
            inputs = NodeInvocation.GatherFromDequeued(_connectionsByInput, node, dequeued, _tolerateMissingNodeIds.Contains(node.Id), _anyOfWorkerNodeIds.Contains(node.Id));
            _inFlight[actId] = _inFlight[actId] with { Inputs = inputs };
            parameters = NodeInvocation.ResolveParameters(node, _store, _options.Variables, ac, _loops);
        }
        catch (Exception ex) // gather / resolve failure → normalize to a fault
        {
            // Without this release the slot would leak, because the worker's finally is what
            // normally returns it.
            _permits.Release(); // pre-dispatch failures release the spent permit; no worker was launched
            _mailbox.Writer.TryWrite(new ActivationFaulted(actId, ex.Message, true));
            return;
        }
        DispatchBody(actId, node, inputs, parameters);
    }

    private void RelaunchForRetry(RetryReady retry)
    {
        var node = _nodesById[retry.NodeId];
        var actId = new ActivationId(_nextActivationId++);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        _inFlight[actId] = new InFlight(node.Id, retry.Mc, retry.Ac, sw, retry.Inputs);
        _emit(new NodeStarted(node.Id));
        // A pre-dispatch failure is replayed as a fault without rerunning gather, so it goes
        // through HandleFault again and consumes the next retry or reaches on_error.
        if (retry.PreDispatch) { _permits.Release(); _mailbox.Writer.TryWrite(new ActivationFaulted(actId, retry.Error, true)); return; } // a pre-dispatch retry never launches a worker, so release the acquired permit.
        IReadOnlyDictionary<string, string> parameters;
        try { parameters = NodeInvocation.ResolveParameters(node, _store, _options.Variables, retry.Ac, _loops); }
        catch (Exception ex) { _permits.Release(); _mailbox.Writer.TryWrite(new ActivationFaulted(actId, ex.Message, true)); return; } // failure here is effectively pre-dispatch
        DispatchBody(actId, node, retry.Inputs, parameters);
    }

    // ---- loops: inline looper dispatch and parked emission ----

    /// <summary>Inline looper dispatch, never LaunchNode — the looper is the cycle's own control
    /// and must advance while its body worker is busy. A new seed draws the admission gate.</summary>
    private bool DrainReadyLoopers()
    {
        bool any = false;
        bool progress;
        do
        {
            progress = false;
            foreach (var lid in _looperNodeIds)
            {
                if (_stopping) return any;
                if (_looperParked.ContainsKey(lid)) continue; // stalled on admission
                if (EvaluateLooperInline(_nodesById[lid])) { progress = true; any = true; }
            }
        } while (progress); // a done output can unblock other looper emits → loop
        return any;
    }

    private bool EvaluateLooperInline(NodeModel looper)
    {
        // Select by port position — break has priority.
        var (port, edgeId, msg) = SelectLooperMessage(looper);
        if (port is null) return false;
        // Only a seed on "in" starts a new activation and is held by back-pressure. Feedback and
        // break continue a live instance and are never gated.
        if (port == "in" && !AdmissionTestPasses(looper)) return false; // new activation (loop entry) — draws the gate
        var refMc = Correlation.FromMessage(msg!).WithoutSelf(looper.Id);
        // The looper proceeds when its template references are all ready or when one is already
        // dead. In the dead case, parameter resolution in ParseN surfaces the problem.
        if (!_readiness.AreTemplateRefsReady(looper.Id, refMc)
            && !_readiness.AnyTemplateRefDead(looper.Id, refMc)) return false;
        // The exact message peeked by SelectLooperMessage is removed by reference, so a different
        // message with an equal correlation is never taken.
        _edges[edgeId!.Value].TryDequeueMatching(m => ReferenceEquals(m, msg), out _);
        _ledger.LooperConsumed();
        _activations++;
        // The message is already consumed when the cap trips. CommitProgressed is still posted so
        // that parked work on that edge is accounted for.
        if (_activations > _options.StepCap && !_stopping) { TripStepCap(); PostCommitProgressed(edgeId!.Value); return true; }
        PostCommitProgressed(edgeId!.Value);

        var table = _loopTables[looper.Id];
        var mc = Correlation.FromMessage(msg!);
        Correlation ac;
        string instanceId;
        LoopFrame? frame;
        if (port == "in")
        {
            // Single-seed invariant: reject a second seed for an already-live outer correlation.
            ac = mc;
            // An outer correlation may have only one live instance. A second seed would mint a
            // parallel instance that shares the same outer outputs.
            if (table.TryGetLiveByOuter(ac, out _))
            { FailLooper(looper, msg!, $"Looper '{looper.Id}': two concurrent seeds for one correlation '{mc}' — " +
                "the single-seed invariant was violated (a producer emitted more than one message into 'in')."); return true; }
            instanceId = table.Mint(ac);
            frame = null;
        }
        else // "feedback" or "break"
        {
            ac = mc.WithoutSelf(looper.Id);
            // A feedback or break message without this looper's frame cannot be matched to an
            // instance. It escapes as an exception rather than a recorded failure.
            if (!mc.TryGetFrame(looper.Id, out var f)) { throw new InvalidOperationException($"Looper '{looper.Id}' consumed a '{port}' message with no loop frame."); }
            instanceId = f.InstanceId;
            frame = f;
            // Skip stale and superseded messages: no outcome, no edge, no event.
            if (!table.IsLive(instanceId)) return true;
            table.ClearOutstanding(instanceId);
        }
        // n is resolved on every step, not only on the seed, so the value comes from the outer
        // correlation's current store each time.
        var rawN = ParseN(looper, ac, out var parseError);
        if (parseError is not null) { FailLooper(looper, msg!, parseError); return true; }
        var decision = LooperLogic.Step(port, frame, instanceId, rawN);

        // The iteration is committed the moment loop fires: register and count a new instance
        // BEFORE any emission into feedback.
        if (decision.Emit == LooperLogic.LooperEmit.Loop)
        {
            // Only the first "loop" decision of a seed opens the instance in the ledger, so
            // feedback iterations do not count as new instances.
            if (port == "in") { table.Register(instanceId); _ledger.OpenLoopInstance(); }
            var next = decision.Frame!;
            if (_options.EmitNodeStatus)
                _emit(new NodeStatusReported(looper.Id, $"{next.Iteration + 1}/{rawN}"));
            var body = WithLoopFrame(msg!, looper.Id, next);
            EmitLooperOutput(looper, "loop", body);
            // The outstanding iteration is what RetireDeadEndedInstances checks against when
            // deciding whether the back-edges are dead.
            table.SetOutstanding(instanceId, next.Iteration); // track last feedback iteration
        }
        else
        {
            var exitMsg = WithoutLoopFrame(msg!, looper.Id);        // strip the terminating instance's own frame
            EmitLooperOutput(looper, "done", exitMsg);
            // The instance is retired only if still registered. An n of zero yields "done"
            // straight from "in" without ever registering an instance, and the ledger must not
            // close what it never opened.
            if (table.IsLive(instanceId)) { table.Retire(instanceId); _ledger.CloseLoopInstance(); } // close only a still-registered instance
            // Loop exhaustion is a success, not a failure; recorded at the outer correlation.
            _outcomes.Record(looper.Id, ac, BranchOutcome.Produced, null);
        }
        return true;
    }

    /// <summary>Port-position selection: break has priority. Probes without dequeuing.
    /// Returns (null port, null edge) if no readable message.</summary>
    private (string? Port, EdgeId? Edge, Message? Msg) SelectLooperMessage(NodeModel looper)
    {
        foreach (var port in new[] { "break", "feedback", "in" })
        {
            if (!looper.Inputs.Any(p => p.Name == port)) continue; // no such port declared
            if (InboundEdge(looper.Id, port) is not { } edge) continue;
            if (_edges[edge].PeekMatching(_ => true) is { } msg) return (port, edge, msg);
        }
        return (null, null, null);
    }

    private void EmitLooperOutput(NodeModel looper, string port, Message msg)
    {
        // Every emitted message gets a fresh, run-wide increasing msg:seq, so messages can be
        // totally ordered regardless of port.
        msg = msg with { Metadata = msg.Metadata.With("msg:seq", _nextSeq++) };
        var mc = Correlation.FromMessage(msg);
        _store.Set(looper.Id, port, mc, msg);
        // Edges whose consumer already has an outcome at this correlation are skipped; delivering
        // there would strand a message nobody will consume.
        var edges = _edgeByOutput.TryGetValue((looper.Id, port), out var list) ? list.Where(e => !TargetResolved(e, mc)).ToList() : new List<EdgeId>();
        if (edges.Count == 0) { ResolveTemplateConsumersForPort(looper.Id, port, produced: true); return; }
        // A looper emission is all-or-nothing. If any live edge is full, the whole unit is parked
        // and the looper stalls until DrainParkedLooperUnits can commit every edge together.
        if (edges.All(e => _edges[e].FreeSlots > 0))
        {
            foreach (var e in edges) { _edges[e].Enqueue(msg); OnEdgeFilled(e, mc); }
            _ledger.LooperCommitted(edges.Count, 0);
        }
        else
        {
            // At most one parked unit exists per looper, because DrainReadyLoopers skips any
            // looper with a parked entry.
            _looperParked[looper.Id] = edges.Select(e => (e, msg)).ToList();
            _ledger.LooperCommitted(0, edges.Count);
        }
        // Template consumers see the value as soon as it is in the store, even while the edge
        // delivery is parked.
        ResolveTemplateConsumersForPort(looper.Id, port, produced: true);
    }

    /// <summary>One immutable loop frame at <paramref name="looperId"/>, replacing any prior
    /// frame under that key.</summary>
    private static Message WithLoopFrame(Message msg, string looperId, LoopFrame frame) =>
        msg with { Metadata = msg.Metadata.With("loop:" + looperId, frame) };

    /// <summary>The message with this looper's own loop frame removed — stripped on the
    /// terminating decision's emission so the frame never outlives its instance.</summary>
    private static Message WithoutLoopFrame(Message msg, string looperId) =>
        msg with { Metadata = msg.Metadata.Without("loop:" + looperId) };

    /// <summary>
    /// Resolve <c>n</c> for <paramref name="outer"/>'s activation — the looper's parameter,
    /// through the template engine, always with the OUTER correlation. A value that does not
    /// parse as a non-negative integer returns <c>error</c> non-null.
    /// </summary>
    private int ParseN(NodeModel looper, Correlation outer, out string? error)
    {
        error = null;
        string? rawN;
        try { rawN = NodeInvocation.ResolveParameters(looper, _store, _options.Variables, outer, _loops).GetValueOrDefault("n"); }
        catch (Exception ex) { error = $"Looper '{looper.Id}': could not resolve parameter 'n' — {ex.Message}"; return 0; }
        // The invariant culture with integer style is used. For example, "3" gives 3, while "-1",
        // "3.5" and an unresolved null all produce an error.
        if (int.TryParse(rawN, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n) && n >= 0)
            return n;
        error = $"Looper '{looper.Id}': parameter 'n' must be a non-negative integer (was '{rawN}').";
        return 0;
    }

    /// <summary>Records a looper-side failure (bad seed/n/message) as a NodeFailed and hard
    /// stops.</summary>
    private void FailLooper(NodeModel looper, Message a, string error)
    {
        // The failure is recorded at the unscoped correlation regardless of which instance failed,
        // and the run stops.
        _outcomes.Record(looper.Id, Correlation.None, BranchOutcome.Failed, error);
        _emit(new NodeFailed(looper.Id, error, 0));
        HardStopCore();
    }

    /// <summary>Inline timer dispatch inside AdmitReadyActivations. Arms the wakeup; never calls
    /// LaunchNode, never acquires a permit. Timers are ordinary activations for the step cap.</summary>
    private bool DrainReadyTimers()
    {
        bool any = false;
        foreach (var tid in _timerNodeIds)
        {
            if (_stopping) return any;
            var node = _nodesById[tid];
            foreach (var corr in _activeCorrelations[tid].ToList())
            {
                var ac = corr.WithoutSelf(tid);
                // A node with an armed wakeup, an outcome or an in-flight record at this
                // correlation is not armed again, so each activation arms at most once.
                if (_armedActivations.Contains((tid, ac)) || _outcomes.Has(tid, ac) || IsInFlight(tid, ac)) continue;
                bool ready = _readiness.IsNodeReady(tid, corr);
                if (!ready && !_readiness.IsFailLoudCandidate(tid, corr)) continue;
                if (!AdmissionTestPasses(node)) continue; // a new (armed) activation draws the gate
                // Arming counts as an activation against the cap even though it never takes a
                // permit.
                if (++_activations > _options.StepCap && !_stopping) { TripStepCap(); return any; } // global step cap — timers ARE ordinary activations
                // A false result means FailNode already hard-stopped the run. The drain exits so
                // nothing else is armed.
                if (!TryArmTimer(node, corr, ac)) return any; // FailNode → hard stop — exit the inline drain
                any = true;
            }
        }
        return any;
    }

    /// <summary>Dequeue the single required input (an empty input is a defect → FailNode),
    /// resolve the duration parameter, and arm the wakeup at an absolute deadline.</summary>
    private bool TryArmTimer(NodeModel node, Correlation mc, Correlation ac)
    {
        var spec = _timerSpecs[node.Id];
        string? raw;
        // Duration is resolved before the input is dequeued, so a bad duration fails without
        // consuming the message.
        try { raw = NodeInvocation.ResolveParameters(node, _store, _options.Variables, ac, _loops).GetValueOrDefault(spec.DurationParam); }
        catch (Exception ex) { FailNode(node, $"Delay '{node.Id}': could not resolve duration — {ex.Message}"); return false; }
        if (!DurationParser.TryParse(raw, out var duration)) { FailNode(node, $"Delay '{node.Id}': invalid duration '{raw}'."); return false; }

        Message? msg = null;
        foreach (var p in node.Inputs)
            if (InboundEdge(node.Id, p.Name) is { } edge
                && _edges[edge].TryDequeueMatching(m => MatchesActivation(m, node.Id, ac), out var probe)) { msg = probe!; PostCommitProgressed(edge); }
        // Reaching this point with no message, for example when admitted as a fail-loud candidate,
        // is a node failure.
        if (msg is null) { FailNode(node, $"Delay '{node.Id}': required input produced no value."); return false; }

        var id = new TimerId(_nextTimerId++);
        var deadline = _clock.UtcNow + duration;
        // The wakeup is linked to the run token, so a hard stop or cancel cancels every pending
        // Delay and its continuation posts nothing.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_runCts!.Token);
        try
        {
            _clock.Delay(duration, cts.Token).ContinueWith(t =>
            {
                // The firing only wakes the owner. OnTimerFired re-reads the clock and fires every
                // due timer, so one wakeup can release several.
                if (t.Status == TaskStatus.RanToCompletion) _mailbox.Writer.TryWrite(new TimerFired(id));
                // Cancelled = stop retired the clock; no TimerFired → no emission.
            }, TaskScheduler.Default);
        }
        catch (Exception ex)
        {
            cts.Cancel(); cts.Dispose();
            FailNode(node, $"Delay '{node.Id}': could not schedule duration '{raw}' — {ex.Message}");
            return false;
        }
        _armedTimers[id] = new ArmedTimer(id, node.Id, ac, spec.OutputPort, deadline, msg, mc, cts);
        _armedActivations.Add((node.Id, ac));
        // The armed timer keeps the ledger non-zero, so the run does not finish while a delay is
        // pending.
        _ledger.ArmTimer(1);
        _emit(new NodeStarted(node.Id));
        return true;
    }

    /// <summary>Owner-inline node failure — record → event → hard stop.</summary>
    private void FailNode(NodeModel node, string error)
    {
        _outcomes.Record(node.Id, Correlation.None, BranchOutcome.Failed, error);
        _emit(new NodeFailed(node.Id, error, 0));
        HardStop();
    }

    // ---- non-blocking merge + gather ----

    /// <summary>Inline merge dispatch, looper-style: runs in AdmitReadyActivations after
    /// DrainReadyTimers, never LaunchNode. Non-blocking merges forward on first ready input;
    /// gathers collect parts and emit positionally.</summary>
    private bool DrainReadyMerges()
    {
        bool progress = false;
        bool any;
        do
        {
            any = false;
            foreach (var mid in _nonBlockingMergeNodeIds)
            {
                if (_stopping) return progress;
                if (ForwardOneReadyMerge(_nodesById[mid])) { any = true; progress = true; }
            }
            foreach (var gid in _gatherMergeNodeIds)
            {
                if (_stopping) return progress;
                if (EvaluateGather(_nodesById[gid])) { any = true; progress = true; }
            }
        } while (any);
        return progress;
    }

    /// <summary>Per-tick gather pass: activation-free and DoP-free — it never launches a worker
    /// and never calls <c>LaunchNode</c>. Step 1 drains every matching part per active
    /// correlation before any later step.</summary>
    private bool EvaluateGather(NodeModel gather)
    {
        var table = _gatherTables[gather.Id];
        var inEdge = InboundEdge(gather.Id, "in1");

        bool progress = false;
        // --- Step 1: drain matching parts for each active correlation ---
        foreach (var mc in _activeCorrelations[gather.Id].ToList())
        {
            if (_stopping) return progress;
            // An unparted correlation can never feed a gather entry. It is only checked for
            // resolving the gather as impossible.
            if (!mc.HasParts) { if (ResolveGatherFailure(gather, table, mc)) progress = true; continue; }

            if (IngestPart(gather, table, inEdge, mc)) progress = true;
        }

        // --- Step 2: positional emission, any completed not-yet-emitted group ---
        foreach (var (key, entry) in table.Entries.ToList())                // snapshot then iterate
        {
            if (_stopping) return progress;
            if (entry is null || entry.Emitted || !entry.IsComplete) continue;
            EmitGather(gather, key.Item1, entry);
            progress = true;
        }
        return progress;
    }

    /// <summary>Step 1 ingest drain for one parted correlation: the drain loop, the per-id
    /// GatherTable bookkeeping (consistency check, part count, ingest, dead markers), and
    /// gather-step capping. Returns true when progress was made.</summary>
    private bool IngestPart(NodeModel node, GatherTable table, EdgeId? inEdge, Correlation mc)
    {
        mc.TryGetParts(out var parts);
        var outer = mc.WithoutParts();

        // The first part seen for an id fixes the expected count, and every later part must carry
        // the same count.
        var entry = table.GetOrCreate(outer, parts!.Id, out var isNew);
        if (isNew) _ledger.OpenGather();
        if (!entry.CountKnown) { entry.Count = parts.Count; entry.CountKnown = true; }
        else if (entry.Count != parts.Count)
        { FailNode(node, $"gather '{node.Id}': parts id '{parts.Id}' carried inconsistent counts " +
            $"({entry.Count} vs {parts.Count})."); return true; }

        bool progress = false;
        // All matching parts for this correlation are drained in one pass, not one per tick, so
        // the gather keeps pace with a fast scatter.
        while (inEdge is { } ie && _edges[ie].TryDequeueMatching(m => Correlation.FromMessage(m).Equals(mc), out var msg))
        {
            _ledger.MergeConsumed(); // commit the released capacity before anything emits
            PostCommitProgressed(ie);
            progress = true;

            // Parts arriving after emission are still consumed so their edge capacity is released,
            // but they change nothing.
            if (entry.Emitted) continue; // already emitted: keep releasing capacity, nothing left to resolve

            // Index must lie in [0, count). For example, count 3 allows 0, 1 and 2.
            if (parts.Index < 0 || parts.Index >= parts.Count)
            { FailNode(node, $"gather '{node.Id}': part index {parts.Index} out of range [0,{parts.Count})."); return true; }
            if (!entry.Received.TryAdd(parts.Index, msg))
            { FailNode(node, $"gather '{node.Id}': duplicate part index {parts.Index} for id '{parts.Id}'."); return true; }

            // A gather step is a normal step for the step cap.
            _activations++;
            if (_activations > _options.StepCap && !_stopping) { TripStepCap(); return true; }
        }

        // A part that never arrived and whose input is terminally dead is marked dead. It still
        // completes the group and is reported in merge:partial.
        if (!entry.Emitted && !entry.Received.ContainsKey(parts.Index) && !entry.Dead.Contains(parts.Index)
            && _readiness.IsInputDeadTerminal(node.Id, "in1", mc)) { entry.Dead.Add(parts.Index); progress = true; }

        return progress;
    }

    /// <summary>No parts: resolve the gather as impossible at the unparted correlation when its
    /// input is terminally dead and no parted entry owns this correlation.</summary>
    private bool ResolveGatherFailure(NodeModel node, GatherTable table, Correlation mc)
    {
        if (_outcomes.Has(node.Id, mc)) return false;
        if (!_readiness.IsInputDeadTerminal(node.Id, "in1", mc)) return false;
        // A parted entry keyed at this outer correlation means parts are in progress, so the
        // gather is not resolved as impossible.
        if (table.Entries.Any(kv => kv.Key.Item1.Equals(mc))) return false; // a live parted entry owns this correlation
        ResolveImpossible(node.Id, mc, mc); // unparted → ac == mc
        return true;
    }

    /// <summary>Step-2 emission — payload array, merged metadata without parts frames, the outer
    /// correlation's loop frames, one fresh <c>msg:seq</c> value, committed like any output.</summary>
    private void EmitGather(NodeModel gather, Correlation outer, GatherTable.Entry entry)
    {
        // Double-resolve guard.
        if (gather.Id == _resultNodeId && _resultResolved)
        { FailNode(gather, "flow.result resolved more than once"); return; }

        // Payloads are listed in the order of Received.Values. The positional order depends on
        // that collection, not on arrival.
        var msgs = entry.Received.Values.ToList();
        var payload = msgs.Select(m => m.Payload).ToList();
        var metas = msgs.Select(m => m.Metadata.Without("parts")).ToList();
        var merged = _reducers.Merge(metas);
        foreach (var (id, frame) in outer.Frames) merged = merged.With("loop:" + id, frame);
        // Dead indices are reported sorted. For example, dead {2, 0} gives merge:partial [0, 2].
        if (entry.Dead.Count > 0) merged = merged.With("merge:partial", entry.Dead.OrderBy(i => i).ToArray());
        var msg = new Message(payload, merged.With("msg:seq", _nextSeq++));
        var port = gather.Outputs.Single().Name;
        // The official result is set before committing, so the guard above rejects any second
        // emission at the result node.
        if (gather.Id == _resultNodeId) { _officialResult = payload; _resultResolved = true; }
        var (filled, parked) = CommitMessage(gather.Id, port, msg, outer);
        _ledger.MergeForwarded(filled, parked);   // synchronously with the enqueues
        // This pairs with the OpenGather from IngestPart or OpenEmptyScatter.
        _ledger.CloseGather();                    // paired with the OpenGather at instance birth
        _outcomes.Record(gather.Id, outer, BranchOutcome.Produced, null);
        entry.Emitted = true;
        _emit(new NodeCompleted(gather.Id, NodeResult.Of(new Dictionary<string, IReadOnlyList<Message>> { [port] = new[] { msg } }), 0));
    }

    /// <summary>Empty scatter output: open a zero-part gather entry per registered gather at the
    /// producer's output correlation, so the group completes at once.</summary>
    private void OpenEmptyScatter(string splitId, string port, Correlation producerMc)
    {
        if (!_loops.ScatterGathers.TryGetValue((splitId, port), out var registered)) return;
        // Each empty scatter gets its own synthetic id, so two empty scatters at one correlation
        // do not share an entry.
        var synthId = $"{splitId}#{_nextPartsId++}";
        foreach (var gid in registered)
        {
            if (!_gatherTables.TryGetValue(gid, out var tbl)) continue;
            EnsureActive(gid, producerMc);
            var gEntry = tbl.GetOrCreate(producerMc, synthId, out var gNew);
            if (gNew) _ledger.OpenGather();
            // A zero count makes the entry complete immediately, so Step 2 emits an empty array.
            gEntry.Count = 0; gEntry.CountKnown = true; // count 0 → complete at once
        }
    }

    /// <summary>Non-blocking merge: forward the first ready input as soon as it and the admission
    /// gate allow — never waits for other inputs. A second message at the same correlation is a
    /// hard failure.</summary>
    private bool ForwardOneReadyMerge(NodeModel node)
    {
        foreach (var p in node.Inputs)
        {
            if (InboundEdge(node.Id, p.Name) is not { } edge) continue;
            if (_edges[edge].PeekMatching(_ => true) is not { } head) continue; // nothing to forward — next input
            if (!AdmissionTestPasses(node)) return false;                         // back-pressured → stalled
            // The output keeps the incoming correlation, so downstream consumers see the same
            // correlation as the source branch.
            var mc = Correlation.FromMessage(head);                               // the SOURCE message's correlation — the merge does not advance it
            if (!_mergeForwarded.TryGetValue(node.Id, out var fwd)) _mergeForwarded[node.Id] = fwd = new HashSet<Correlation>();
            // Only one message per correlation may pass through this node during the run. The set
            // is never cleared.
            if (!fwd.Add(mc))
            { FailNode(node, $"non-blocking merge '{node.Id}' received two messages at the same correlation in one logical run; use distinct triggers/runs or correlations, or a blocking join."); return true; }
            _edges[edge].TryDequeueMatching(m => ReferenceEquals(m, head), out _);
            _ledger.MergeConsumed();
            _activations++;
            if (_activations > _options.StepCap) { TripStepCap(); PostCommitProgressed(edge); return true; }
            PostCommitProgressed(edge);
            // The payload and metadata pass through unchanged except for a new msg:seq.
            var outMsg = head with { Metadata = head.Metadata.With("msg:seq", _nextSeq++) }; // same payload, fresh seq
            var (filled, parked) = CommitMessage(node.Id, "out", outMsg, mc);
            _ledger.MergeForwarded(filled, parked);   // synchronous with the enqueues
            return true;
        }
        return false;
    }

    private void DispatchBody(ActivationId id, NodeModel node, IReadOnlyDictionary<string, Message> inputs,
        IReadOnlyDictionary<string, string> parameters)
    {
        var token = _runCts!.Token;
        Task? worker = null;
        // The variable is captured so that the finally can remove this exact task from the
        // outstanding set.
        worker = Task.Run(async () =>
        {
            SchedulerEvent? done = null;
            try
            {
                var result = await _registry.Create(node.TypeId)
                    .ExecuteAsync(new NodeExecutionInput(inputs, parameters), token).ConfigureAwait(false);
                if (result.Status == NodeStatus.Failed)
                {
                    // A Failed result is NOT transferred: its ScopeOp (if any) is disposed here.
                    DisposeUntransferredScopeOp(result);
                    done = new ActivationFaulted(id, result.Error ?? "Node reported failure.", false);
                    return;
                }
                done = new ActivationCompleted(id, result);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { done = new ActivationCanceled(id); }
            catch (Exception ex) { done = new ActivationFaulted(id, ex.Message, false); }
            finally
            {
                // Every Body worker releases exactly one permit here, matching the acquire in
                // admission or retry. The permit is free before the owner sees the event, so the
                // admission pass that follows the event can take it.
                _permits.Release(); // symmetric for success, fault, AND cancel completions
                _mailbox.Writer.TryWrite(done!);
                // A lock is needed because the worker finishes on a pool thread while the owner
                // snapshots the set in SettleInFlightOnCancel.
                lock (_outstandingWorkers) _outstandingWorkers.Remove(worker!);
            }
        });
        lock (_outstandingWorkers) _outstandingWorkers.Add(worker);
    }

    // ---- event handling (owner thread only) ----

    private void Apply(SchedulerEvent ev)
    {
        switch (ev)
        {
            case ActivationCompleted completed: OnCompleted(completed); break;
            case ActivationFaulted faulted: OnFaulted(faulted); break;
            case ActivationCanceled canceled: OnCanceled(canceled); break;
            case CommitProgressed progressed: OnCommitProgressed(progressed); break;
            case DebugResume resume: OnDebugResume(resume.Mode); break;
            case TimerFired fired: OnTimerFired(fired); break;
            case TriggerEmitted emitted: OnTriggerEmitted(emitted); break;
            case SourceCompleted done: OnSourceEnded(done.SourceNodeId, null); break;
            case SourceFaulted faulted: OnSourceEnded(faulted.SourceNodeId, faulted.Error); break;
            case StopRequested stop: OnStopRequested(stop.Graceful); break;
        }
    }

    private void OnDebugResume(StepMode mode)
    {
        if (!_paused) return;
        _paused = false;
        // The buffer is emptied before replay, so events are applied exactly once in their arrival
        // order.
        var buffered = _pausedBuffer.ToList();
        _pausedBuffer.Clear();
        foreach (var ev in buffered) Apply(ev);
        // The node paused on gets one run past its breakpoint at the next admission.
        _resumePast = _pausedNode;
        _pausedNode = null;
        // One-activation mode pauses again before the next ready launch, whichever node that is.
        _stepArmed = mode == StepMode.OneActivation;
    }

    private void OnCompleted(ActivationCompleted c)
    {
        var flight = _inFlight[c.Id];
        _inFlight.Remove(c.Id);
        var node = _nodesById[flight.NodeId];
        // After a stop, outputs are discarded and an untransferred scope is disposed. The ledger
        // is still settled so it can reach zero.
        if (_stopping)
        {
            DisposeUntransferredScopeOp(c.Result);
            _ledger.Completed(0, 0);
            return;
        }
        // A second resolution of flow.result is treated as a node fault, so it may be retried or
        // routed like any other failure.
        if (node.Id == _resultNodeId && _resultResolved)
        {
            _ledger.Faulted();
            HandleFault(node, flight.Mc, flight.Ac, flight.Inputs, "flow.result resolved more than once", flight.Sw.ElapsedMilliseconds, false);
            return;
        }
        var consumed = NodeInvocation.ConsumedMetadata(node, flight.Inputs, _store, flight.Ac, _loops);
        var wrapped = NodeInvocation.WrapResult(c.Result, consumed, _reducers);
        // A cardinality violation aborts the whole run through RunAsync's catch, not through the
        // node's on_error.
        if (!ValidateExactlyOneOnSuccess(node, wrapped, out var violation))
        {
            DisposeUntransferredScopeOp(wrapped);
            _ledger.Faulted();
            throw violation!;
        }
        if (node.Id == _resultNodeId)
        {
            // This requires the result node to emit exactly one message on "result". Single throws
            // otherwise.
            _officialResult = wrapped.Outputs["result"].Single().Payload;
            _resultResolved = true;
        }

        ScopeOp.Open? opened = null;
        if (c.Result.ScopeOp is ScopeOp.Open open)
        {
            var handle = open.Handle;
            var strategy = KillStrategyParser.Parse(open.KillStrategy);
            // Force kills without a grace period; any other strategy waits GraceSeconds first.
            var grace = strategy == KillStrategy.Force ? TimeSpan.Zero : TimeSpan.FromSeconds(open.GraceSeconds);
            // The scope ledger now owns the handle, which is always disposed after the kill, even
            // if the kill throws.
            _scopeLedger.Push(open.Marker.ScopeId, async token =>
            {
                try { await handle.KillTreeAsync(grace, strategy, token).ConfigureAwait(false); }
                finally { handle.Dispose(); }
            });
            // The op is marked transferred, so DisposeUntransferredScopeOp no longer disposes it.
            open.Transfer();
            wrapped = StampScopeMarker(wrapped, open.Marker);
            opened = open;
        }
        else if (c.Result.ScopeOp is ScopeOp.Close close)
        {
            wrapped = StripScopeMarker(wrapped, close.ScopeId);
            _emit(new ScopeTeardownStarted(close.ScopeId, "close"));
            // Closing is not awaited here, so the owner keeps processing. The task is awaited
            // before RunAsync returns.
            _pendingTeardowns.Add(_scopeLedger.CloseTopAsync(close.ScopeId, CancellationToken.None));
        }

        var (filled, parked) = CommitOutputs(node, wrapped, flight.Mc);
        _ledger.Completed(filled, parked);
        _outcomes.Record(node.Id, flight.Ac, BranchOutcome.Produced, null);
        RetireQueuedInputs(node.Id, flight.Ac); // inputs that arrived while it ran are never consumed
        _emit(new NodeCompleted(node.Id, wrapped, flight.Sw.ElapsedMilliseconds));
        // The spawned process resumes only after its scope is registered and its outputs
        // committed, so a teardown can always reach it.
        opened?.Handle.Resume();
    }

    private (int Filled, int Parked) CommitOutputs(NodeModel node, NodeResult wrapped, Correlation producerMc)
    {
        int filled = 0, parked = 0;
        foreach (var port in node.Outputs)
        {
            if (wrapped.Outputs.TryGetValue(port.Name, out var messages) && messages.Count > 0)
            {
                bool scatter = _scatterOutputs.Contains((node.Id, port.Name));
                // Each scatter emission gets a new parts id, so two batches from the same port at
                // one correlation form separate gather groups.
                var partsId = scatter ? $"{node.Id}#{_nextPartsId++}" : null;
                for (int i = 0; i < messages.Count; i++)
                {
                    var metadata = messages[i].Metadata;
                    // For example, 3 messages carry parts (id, 0, 3), (id, 1, 3) and (id, 2, 3).
                    if (scatter) metadata = metadata.With("parts", new PartsFrame(partsId!, i, messages.Count));
                    var seqMsg = messages[i] with { Metadata = metadata.With("msg:seq", _nextSeq++) };
                    // Each message is committed under its own correlation, which includes the new
                    // parts frame, not the producer's correlation.
                    var (f, p) = CommitMessage(node.Id, port.Name, seqMsg, Correlation.FromMessage(seqMsg));
                    filled += f;
                    parked += p;
                }
            }
            else if (_scatterOutputs.Contains((node.Id, port.Name)))
                OpenEmptyScatter(node.Id, port.Name, producerMc);
            else if (_routingOutputs.Contains((node.Id, port.Name)))
                MarkOutputRoutedSkip(node.Id, port.Name, producerMc);
            else
            {
                MarkOutputEmpty(node.Id, port.Name, producerMc);
                ResolveTemplateConsumersForPort(node.Id, port.Name, produced: false);
            }
        }
        return (filled, parked);
    }

    private (int Filled, int Parked) CommitMessage(string nodeId, string port, Message seqMsg, Correlation mc)
    {
        _store.Set(nodeId, port, mc, seqMsg);
        int filled = 0, parked = 0;
        if (_edgeByOutput.TryGetValue((nodeId, port), out var edges))
        {
            foreach (var e in edges)
            {
                // A message for a consumer that already has an outcome is dropped, not delivered
                // and not parked.
                if (TargetResolved(e, mc)) continue;
                var q = _edges[e];
                if (q.FreeSlots > 0)
                {
                    q.Enqueue(seqMsg);
                    filled++;
                    OnEdgeFilled(e, mc);
                }
                else
                {
                    // A full edge parks the message in a shared list. OnCommitProgressed moves it
                    // when that edge frees a slot.
                    _parked.Add((e, seqMsg));
                    parked++;
                }
            }
        }
        ResolveTemplateConsumersForPort(nodeId, port, produced: true);
        return (filled, parked);
    }

    private void OnFaulted(ActivationFaulted f)
    {
        var flight = _inFlight[f.Id];
        _inFlight.Remove(f.Id);
        _ledger.Faulted();
        if (_stopping) return;
        HandleFault(_nodesById[flight.NodeId], flight.Mc, flight.Ac, flight.Inputs, f.Error, flight.Sw.ElapsedMilliseconds, f.PreDispatch);
    }

    private void OnCanceled(ActivationCanceled x)
    {
        _inFlight.Remove(x.Id);
        _ledger.Canceled();
    }

    private void OnCommitProgressed(CommitProgressed p)
    {
        if (_stopping) return;
        // Looper units are retried first on every progress event, because any edge freeing may
        // complete their all-or-nothing set.
        DrainParkedLooperUnits();
        var q = _edges[p.Edge];
        int i = 0;
        while (i < _parked.Count && q.FreeSlots > 0)
        {
            // Parked messages for one edge are drained in list order, which preserves the order
            // they were parked.
            if (!_parked[i].Edge.Equals(p.Edge)) { i++; continue; }
            var msg = _parked[i].Msg;
            var mc = Correlation.FromMessage(msg);
            // A parked message whose consumer resolved meanwhile is retired instead of delivered,
            // but still frees its ledger term.
            if (TargetResolved(p.Edge, mc))
            {
                _parked.RemoveAt(i);
                _ledger.RetireParked(1);
            }
            else
            {
                q.Enqueue(msg);
                _parked.RemoveAt(i);
                _ledger.CommitDrained();
                OnEdgeFilled(p.Edge, mc);
            }
        }
    }

    /// <summary>Parked looper emissions commit all-or-nothing once every live target edge has a
    /// free slot; units whose target already resolved are retired.</summary>
    private void DrainParkedLooperUnits()
    {
        bool progress;
        do
        {
            progress = false;
            foreach (var looperId in _looperParked.Keys.ToList())
            {
                var units = _looperParked[looperId];
                var live = units.Where(u => !TargetResolved(u.Item1, Correlation.FromMessage(u.Item2))).ToList();
                int retired = units.Count - live.Count;
                if (live.Count == 0)
                {
                    _looperParked.Remove(looperId);
                    if (retired > 0) _ledger.RetireParked(retired);
                    progress = true;
                }
                else if (live.All(u => _edges[u.Item1].FreeSlots > 0))
                {
                    foreach (var (edge, msg) in live)
                    {
                        _edges[edge].Enqueue(msg);
                        OnEdgeFilled(edge, Correlation.FromMessage(msg));
                    }
                    _looperParked.Remove(looperId);
                    // All units leave the parked count, live ones are added as committed, and
                    // units resolved meanwhile simply drop.
                    _ledger.RetireParked(units.Count);
                    _ledger.LooperCommitted(live.Count, 0);
                    progress = true;
                }
            }
        } while (progress);
    }

    /// <summary>Failure routing: retries first, then on_error — continue cascades impossibility,
    /// error routes to the error port, anything else hard-stops.</summary>
    private void HandleFault(NodeModel node, Correlation mc, Correlation ac, IReadOnlyDictionary<string, Message> inputs,
        string error, long elapsedMs, bool preDispatch)
    {
        var impl = _registry.Create(node.TypeId);
        // The first fault takes RetryCount from the node; later faults use the stored remainder.
        // For example, with RetryCount 2, the third fault reaches on_error.
        int remaining = _retriesRemaining.TryGetValue((node.Id, ac), out var left) ? left : impl.RetryCount;
        if (remaining > 0)
        {
            _retriesRemaining[(node.Id, ac)] = remaining - 1;
            _ledger.ScheduleRetry();
            // Retries keep the original inputs and correlations, and go back through admission and
            // the step cap.
            _retryReady.Enqueue(new RetryReady(node.Id, mc, ac, inputs, preDispatch, error));
            return;
        }
        switch (impl.OnError)
        {
            case OnError.Continue:
                _outcomes.Record(node.Id, ac, BranchOutcome.Failed, error);
                RetireQueuedInputs(node.Id, ac);
                _emit(new NodeFailed(node.Id, error, elapsedMs));
                // Continue records a failure for this activation and makes every downstream input
                // from it impossible, so dependents resolve instead of waiting.
                CascadeImpossibleFrom(node, mc);
                return;
            case OnError.Error:
                RouteError(node, mc, ac, inputs, error, elapsedMs);
                return;
        }
        // Any other on_error setting records the failure and stops the whole run.
        _outcomes.Record(node.Id, ac, BranchOutcome.Failed, error);
        _emit(new NodeFailed(node.Id, error, elapsedMs));
        HardStopCore();
    }

    private void ClearLoopState()
    {
        foreach (var t in _loopTables.Values) t.Clear();
        foreach (var g in _gatherTables.Values) g.Clear();
        _looperParked.Clear();
        CancelAndClearTimers();
    }

    private void CancelAndClearTimers()
    {
        foreach (var t in _armedTimers.Values)
        {
            t.Wakeup.Cancel();
            t.Wakeup.Dispose();
        }
        _armedTimers.Clear();
        _armedActivations.Clear();
    }

    private void TripStepCap()
    {
        _stepCapTripped = true;
        HardStopCore();
    }

    private void RouteError(NodeModel node, Correlation mc, Correlation ac, IReadOnlyDictionary<string, Message> inputs,
        string error, long elapsedMs)
    {
        // An error route counts as a produced outcome. Downstream sees a normal message on
        // "error", and the other outputs are handled as empty.
        _outcomes.Record(node.Id, ac, BranchOutcome.Produced, null);
        RetireQueuedInputs(node.Id, ac);
        var consumed = NodeInvocation.ConsumedMetadata(node, inputs, _store, ac, _loops);
        var wrapped = NodeInvocation.WrapResult(
            NodeResult.Of(new Dictionary<string, IReadOnlyList<Message>> { ["error"] = new[] { new Message(error, MessageMetadata.Empty) } }),
            consumed, _reducers);
        var (filled, parked) = CommitOutputs(node, wrapped, mc);
        _ledger.RouteErrorCommitted(filled, parked);
        _emit(new NodeCompleted(node.Id, wrapped, elapsedMs));
    }

    // ---- impossibility propagation ----

    private bool ResolveImpossibleToFixedPoint()
    {
        if (_stopping) return false;
        bool any = false;
        bool progress;
        do
        {
            progress = false;
            foreach (var node in _nodesById.Values)
            {
                // Loopers and gathers have their own resolution paths in RetireDeadEndedInstances
                // and ResolveGatherFailure; a looper whose seed can never arrive has no instance to
                // retire, so it is resolved here from its "in" alone.
                if (_looperNodeIds.Contains(node.Id))
                {
                    foreach (var corr in _activeCorrelations[node.Id].ToList())
                    {
                        if (corr.TryGetFrame(node.Id, out _) || _outcomes.Has(node.Id, corr)
                            || _loopTables[node.Id].TryGetLiveByOuter(corr, out _)
                            || !_readiness.IsInputDeadTerminal(node.Id, "in", corr)) continue;
                        ResolveImpossible(node.Id, corr, corr);
                        progress = true;
                        any = true;
                    }
                    continue;
                }
                if (node.Id == _entryNodeId || _gatherMergeNodeIds.Contains(node.Id)) continue;
                bool isTimer = _timerNodeIds.Contains(node.Id);
                foreach (var corr in _activeCorrelations[node.Id].ToList())
                {
                    var ac = corr.WithoutSelf(node.Id);
                    if (_outcomes.Has(node.Id, ac) || IsInFlight(node.Id, ac)) continue;
                    // An armed timer holds its message, so it is not resolved as impossible while
                    // the wakeup is pending.
                    if (isTimer && _armedActivations.Contains((node.Id, ac))) continue;
                    if (!_readiness.IsNodeReady(node.Id, corr) && _readiness.IsNodeImpossible(node.Id, corr))
                    {
                        ResolveImpossible(node.Id, corr, ac);
                        progress = true;
                        any = true;
                    }
                }
            }
            // Retiring a loop instance can make downstream impossible, so the fixed point repeats
            // afterwards.
            if (RetireDeadEndedInstances()) { progress = true; any = true; }
        } while (progress);
        return any;
    }

    /// <summary>Retires a live loop instance whose wired back-edge inputs are all terminally dead
    /// at its outstanding iteration; its done output becomes impossible.</summary>
    private bool RetireDeadEndedInstances()
    {
        bool any = false;
        foreach (var (looperId, table) in _loopTables)
        {
            var looper = _nodesById[looperId];
            var backPorts = looper.Inputs
                .Where(p => p.AcceptsBackEdge && InboundEdge(looperId, p.Name) is not null)
                .Select(p => p.Name)
                .ToList();
            if (backPorts.Count == 0) continue;
            foreach (var instanceId in table.Live.ToList())
            {
                if (!table.TryGetOutstanding(instanceId, out var iteration) || !table.TryGetOuter(instanceId, out var outer)) continue;
                // The check looks for dead back-edges at the exact correlation the pending
                // feedback would carry.
                var mc = outer.With(looperId, new LoopFrame(instanceId, iteration));
                if (!backPorts.All(p => _readiness.IsInputDeadTerminal(looperId, p, mc))) continue;
                table.Retire(instanceId);
                _ledger.CloseLoopInstance();
                // An instance whose body died is recorded as RoutedSkip rather than failed. Only
                // its "done" output becomes impossible.
                _outcomes.Record(looperId, outer, BranchOutcome.RoutedSkip, null);
                CascadeDoneImpossible(looper, outer);
                any = true;
            }
        }
        return any;
    }

    private void CascadeDoneImpossible(NodeModel looper, Correlation outer)
    {
        if (_edgeByOutput.TryGetValue((looper.Id, "done"), out var edges))
        {
            foreach (var e in edges)
            {
                var target = _edgeTarget[e];
                EnsureActive(target.ToNode, outer);
                _readiness.OnProducerImpossible(target.ToNode, target.ToPort, outer);
            }
        }
        if (_templateConsumers.TryGetValue((looper.Id, "done"), out var consumers))
        {
            foreach (var consumer in consumers) EnsureActive(consumer, outer);
            BroadcastTemplateImpossible(looper.Id, "done", outer);
        }
    }

    private void ResolveImpossible(string nodeId, Correlation mc, Correlation ac)
    {
        // This is idempotent, so two cascades reaching one node resolve it once.
        if (_outcomes.Has(nodeId, ac)) return;
        _outcomes.RecordImpossible(nodeId, ac);
        RetireQueuedInputs(nodeId, ac);
        CascadeImpossibleFrom(_nodesById[nodeId], mc);
    }

    private bool TargetResolved(EdgeId edgeId, Correlation mc)
    {
        var toNode = _edgeTarget[edgeId].ToNode;
        return _outcomes.Has(toNode, ActivationCorrelationFor(toNode, mc));
    }

    private Correlation ActivationCorrelationFor(string consumerNodeId, Correlation mc) =>
        _gatherMergeNodeIds.Contains(consumerNodeId) ? mc.WithoutParts() : mc.WithoutSelf(consumerNodeId);

    private void CascadeImpossibleFrom(NodeModel node, Correlation producerMc)
    {
        if (_outgoingByNode.TryGetValue(node.Id, out var edges))
        {
            foreach (var e in edges)
            {
                var target = _edgeTarget[e];
                EnsureActive(target.ToNode, producerMc);
                _readiness.OnProducerImpossible(target.ToNode, target.ToPort, producerMc);
            }
        }
        foreach (var port in node.Outputs)
        {
            if (!_templateConsumers.TryGetValue((node.Id, port.Name), out var consumers)) continue;
            foreach (var consumer in consumers) EnsureActive(consumer, producerMc);
            BroadcastTemplateImpossible(node.Id, port.Name, producerMc);
        }
    }

    private void RetireQueuedInputs(string nodeId, Correlation ac)
    {
        var node = _nodesById[nodeId];
        int queued = 0;
        int parked = 0;
        foreach (var p in node.Inputs)
        {
            if (InboundEdge(nodeId, p.Name) is not { } edge) continue;
            int dequeued = 0;
            // Every queued message for the resolved activation is removed, so it does not sit
            // forever on the edge.
            while (_edges[edge].TryDequeueMatching(m => ActivationCorrelationFor(nodeId, Correlation.FromMessage(m)).Equals(ac), out _))
            {
                queued++;
                dequeued++;
            }
            for (int i = _parked.Count - 1; i >= 0; i--)
            {
                if (_parked[i].Edge.Equals(edge)
                    && ActivationCorrelationFor(nodeId, Correlation.FromMessage(_parked[i].Msg)).Equals(ac))
                {
                    _parked.RemoveAt(i);
                    parked++;
                }
            }
            // The freed capacity is announced, so parked messages for other correlations can move
            // in.
            if (dequeued > 0) PostCommitProgressed(edge);
        }
        if (queued > 0) _ledger.RetireQueued(queued);
        if (parked > 0) _ledger.RetireParked(parked);
    }

    private void MarkOutputEmpty(string nodeId, string portName, Correlation producerMc)
    {
        if (!_edgeByOutput.TryGetValue((nodeId, portName), out var edges)) return;
        foreach (var e in edges)
        {
            var target = _edgeTarget[e];
            EnsureActive(target.ToNode, producerMc);
            _readiness.OnProducerProducedEmpty(target.ToNode, target.ToPort, producerMc);
        }
    }

    private void MarkOutputRoutedSkip(string nodeId, string portName, Correlation producerMc)
    {
        _routedSkipOutputs.Add((nodeId, portName, producerMc));
        if (_edgeByOutput.TryGetValue((nodeId, portName), out var edges))
        {
            foreach (var e in edges)
            {
                var target = _edgeTarget[e];
                EnsureActive(target.ToNode, producerMc);
                _readiness.OnProducerRoutedSkip(target.ToNode, target.ToPort, producerMc);
            }
        }
        if (_templateConsumers.TryGetValue((nodeId, portName), out var consumers))
        {
            foreach (var consumer in consumers) EnsureActive(consumer, producerMc);
            BroadcastTemplateImpossible(nodeId, portName, producerMc);
        }
    }

    private void OnEdgeFilled(EdgeId edgeId, Correlation mc)
    {
        var target = _edgeTarget[edgeId];
        EnsureActive(target.ToNode, mc);
        _readiness.OnMessageCommitted(target.ToNode, target.ToPort, mc);
    }

    private void ResolveTemplateConsumersForPort(string nodeId, string portName, bool produced)
    {
        if (!_templateConsumers.TryGetValue((nodeId, portName), out var consumers)) return;
        foreach (var consumer in consumers)
        {
            foreach (var corr in _activeCorrelations[consumer].ToList())
            {
                // The consumer's correlation is cut down to the producer output's loop set, so a
                // value produced outside a loop matches every iteration inside it.
                var restricted = corr.RestrictTo(_loops.OutputLoopSet(nodeId, portName));
                if (!produced)
                {
                    if (!_store.TryGetMessage(nodeId, portName, restricted, out _))
                        _readiness.OnTemplateRefEmpty(consumer, nodeId, portName, corr);
                }
                else if (_store.TryGetMessage(nodeId, portName, restricted, out _))
                {
                    _readiness.OnTemplateRefCommitted(consumer, nodeId, portName, corr);
                }
            }
        }
    }

    private void BroadcastTemplateImpossible(string refNode, string refPort, Correlation producerMc)
    {
        if (!_templateConsumers.TryGetValue((refNode, refPort), out var consumers)) return;
        foreach (var consumer in consumers)
            foreach (var corr in _activeCorrelations[consumer].ToList())
                if (corr.RestrictTo(_loops.OutputLoopSet(refNode, refPort)).Equals(producerMc))
                    _readiness.OnTemplateRefImpossible(consumer, refNode, refPort, corr);
    }

    private void EnsureActive(string node, Correlation mc)
    {
        if (!_activeCorrelations.TryGetValue(node, out var active)) return;
        // A correlation is materialized only on first activation, with template states pulled from
        // what already exists.
        if (!active.Add(mc)) return;
        _readiness.Materialize(node, mc, (rn, rp) => PullTemplateState(rn, rp, mc));
    }

    private InputState PullTemplateState(string refNode, string refPort, Correlation consumerMc)
    {
        var restricted = consumerMc.RestrictTo(_loops.OutputLoopSet(refNode, refPort));
        if (_store.TryGetMessage(refNode, refPort, restricted, out _)) return InputState.Satisfied;
        // With no stored value, the producer's recorded outcome decides: a failure, impossibility
        // or routed skip makes the reference impossible, and a plain produced-but-empty makes it
        // Empty.
        if (_outcomes.TryGet(refNode, restricted.WithoutSelf(refNode), out var outcome))
        {
            if (outcome == BranchOutcome.Produced && _routedSkipOutputs.Contains((refNode, refPort, restricted)))
                return InputState.Impossible;
            if (outcome != BranchOutcome.Produced) return InputState.Impossible;
            return InputState.Empty;
        }
        // With no value and no outcome yet, the producer may still run.
        return InputState.Pending;
    }

    // ---- debug support ----

    /// <summary>Hard-stop while a completion is buffered: flip the stop latch, cancel the run,
    /// dispose the buffered completions' untransferred scope ops, and clear loop/gather state.</summary>
    internal void DebugBufferAndHardStop(SchedulerEvent buffered)
    {
        // These debug entry points may run before RunAsync created the token source, and
        // HardStopCore cancels it unconditionally.
        _runCts ??= new CancellationTokenSource();
        _pausedBuffer.Add(buffered);
        HardStopCore();
    }

    /// <summary>Debug Stop while paused: seed an in-flight record for the paused activation (so its
    /// completion has a target, pairing exactly one release), then apply the completion with the
    /// scheduler stopping.</summary>
    internal void DebugStopThenComplete(string nodeId, ActivationCompleted completed)
    {
        _runCts ??= new CancellationTokenSource();
        // The ledger is charged as if one message were seeded and launched, so the completion's
        // release brings it back to zero.
        _ledger.Seed(1); _ledger.Launch(1); // pair this completion's single release with one charged launch
        _inFlight[completed.Id] = new InFlight(nodeId, Correlation.None, Correlation.None,
            System.Diagnostics.Stopwatch.StartNew(), EmptyInputs);
        _stopping = true;
        OnCompleted(completed);
    }

    internal bool DebugScopeLedgerEmpty => _scopeLedger.IsEmpty;
    internal object? DebugPortValue(string nodeId, string portName) => _store.Snapshot().GetValueOrDefault((nodeId, portName));

    /// <summary>Route the flow invocation's artifacts out of flow.input before admission.</summary>
    private void SeedInvocation()
    {
        if (_entryNodeId is null)
        {
            // Without a flow.input node, any supplied artifact is rejected rather than ignored.
            if (_invocation.Artifacts.Count > 0) throw new FlowInvocationException("Artifacts were supplied to a flow without a flow.input contract.");
            return;
        }
        var node = _nodesById[_entryNodeId];
        var ports = node.Outputs.ToDictionary(p => p.Name, StringComparer.Ordinal);
        foreach (var k in _invocation.Artifacts.Keys)
            if (!ports.ContainsKey(k)) throw new FlowInvocationException("Unknown flow artifact '" + k + "'.");
        foreach (var p in node.Outputs)
            if (p.Required && !_invocation.Artifacts.ContainsKey(p.Name)) throw new FlowInvocationException("Missing required flow artifact '" + p.Name + "'.");

        var outputs = new Dictionary<string, IReadOnlyList<Message>>(StringComparer.Ordinal);
        int committed = 0, parked = 0;
        _emit(new NodeStarted(node.Id));
        foreach (var p in node.Outputs)
        {
            if (_invocation.Artifacts.TryGetValue(p.Name, out var msg))
            {
                // Artifacts enter at the unscoped correlation, so frames they carry must not be
                // taken into the run.
                var metadata = StripCorrelationFrames(msg.Metadata);
                msg = msg with { Metadata = metadata.With("msg:seq", _nextSeq++) };
                var commit = CommitMessage(node.Id, p.Name, msg, Correlation.None);
                committed += commit.Filled; parked += commit.Parked;
                outputs[p.Name] = new[] { msg };
            }
            else MarkOutputRoutedSkip(node.Id, p.Name, Correlation.None);
        }
        // Seeding is charged to the ledger, so a seed that fills an edge keeps the run alive until
        // consumed.
        _ledger.RouteSeedCommitted(committed, parked);
        _outcomes.Record(node.Id, Correlation.None, BranchOutcome.Produced, null);
        _emit(new NodeCompleted(node.Id, NodeResult.Of(outputs), 0));
    }

    /// <summary>Map each output's messages into a new NodeResult with a metadata key added or removed.</summary>
    private static NodeResult StampScopeMarker(NodeResult wrapped, ScopeMarker marker) => TransformOutputs(wrapped,
        meta => meta.With("scope:" + marker.ScopeId, marker));
    private static NodeResult StripScopeMarker(NodeResult wrapped, string scopeId) => TransformOutputs(wrapped,
        meta => meta.Without("scope:" + scopeId));

    private static NodeResult TransformOutputs(NodeResult wrapped, Func<MessageMetadata, MessageMetadata> transform)
    {
        var outputs = new Dictionary<string, IReadOnlyList<Message>>(wrapped.Outputs.Count);
        foreach (var (name, messages) in wrapped.Outputs)
            outputs[name] = messages.Select(m => m with { Metadata = transform(m.Metadata) }).ToList();
        return wrapped with { Outputs = outputs };
    }

    /// <summary>Loop frames, scope markers and parts frames of an invocation artifact do not
    /// enter the run.</summary>
    private static MessageMetadata StripCorrelationFrames(MessageMetadata metadata)
    {
        foreach (var key in metadata.Keys.Where(k => k.StartsWith("loop:", StringComparison.Ordinal)
                                                  || k.StartsWith("scope:", StringComparison.Ordinal)).ToList())
            metadata = metadata.Without(key);
        return metadata.Without("parts");
    }

    private async Task SettleInFlightOnCancel()
    {
        Task[] workers;
        lock (_outstandingWorkers) workers = _outstandingWorkers.ToArray();
        if (workers.Length > 0)
            try { await Task.WhenAll(workers).WaitAsync(_options.SettleTimeout, CancellationToken.None).ConfigureAwait(false); }
            catch (TimeoutException) { /* bounded */ }
            catch (OperationCanceledException) { /* expected under cancel */ }
            catch (Exception) { /* expected under cancel */ }
        // Settle the owner's mailbox one last time before the drain reads the scope ledger.
        while (_mailbox.Reader.TryRead(out var ev)) Apply(ev);
    }

    /// <summary>Hard-stop: flip the latch, cancel the run, retire queued and parked work, and
    /// drop loop, gather and timer state.</summary>
    private void HardStop() => HardStopCore();

    private void HardStopCore()
    {
        _stopping = true;        // every subsequent handler no-ops
        _runCts!.Cancel();       // cancel the whole run

        // Retire the whole queued base in ONE StopRetire term.
        _ledger.StopRetire(_ledger.QueuedSnapshot);
        _parked.Clear();
        // Buffered completions will never be applied, so their Open scopes are disposed here.
        foreach (var ev in _pausedBuffer)
            if (ev is ActivationCompleted completed) DisposeUntransferredScopeOp(completed.Result);
        _pausedBuffer.Clear();
        // Loop and gather state is dropped, not drained: no partial outputs on a hard stop.
        ClearLoopState();
    }

    /// <summary>Strict ExactlyOne-success prevalidation: exactly one message per declared
    /// ExactlyOne success output (routing and scatter outputs exempt).
    /// <para>Returns <c>false</c> and fills <paramref name="violation"/> when a count is not
    /// exactly one; the caller throws it and <see cref="RunAsync"/> handles it.</para></summary>
    private bool ValidateExactlyOneOnSuccess(NodeModel node, NodeResult wrapped, out ExactlyOneViolationException? violation)
    {
        violation = null;
        foreach (var port in node.Outputs)
            if (port.IsExactlyOneOnSuccess && !_routingOutputs.Contains((node.Id, port.Name))
                && !_scatterOutputs.Contains((node.Id, port.Name))) // flow-or-scatter — empty is a valid cardinality
                {
                    int count = wrapped.Outputs.TryGetValue(port.Name, out var msgs) ? msgs.Count : 0;
                    if (count != 1)
                    {
                        violation = new ExactlyOneViolationException(node.Id, port.Name, count);
                        return false;
                    }
                }
        return true;
    }

    private static void DisposeUntransferredScopeOp(NodeResult result) => (result.ScopeOp as ScopeOp.Open)?.Dispose();

    private async Task DrainScopesOnce(string reason)
    {
        foreach (var scopeId in _scopeLedger.OpenScopeIds)
            _emit(new ScopeTeardownStarted(scopeId, reason));
        var results = await _scopeLedger.DrainOnceAsync(reason, CancellationToken.None).ConfigureAwait(false);
        _lastDrain = results;
        EmitTerminalDrainEvents();
    }

    /// <summary>Awaits the pending scope-close teardowns and emits their result events.</summary>
    private async Task AwaitPendingTeardownsAsync()
    {
        if (_pendingTeardowns.Count == 0) return;
        var results = await Task.WhenAll(_pendingTeardowns).ConfigureAwait(false);
        _pendingTeardowns.Clear();
        foreach (var r in results)
        {
            if (r.Failure is null) _emit(new ScopeTeardownCompleted(r.ScopeId));
            else _emit(new ScopeTeardownFailed(r.ScopeId, r.Failure.Message));
        }
    }

    /// <summary>Emits the terminal drain's result events synchronously, then clears them.</summary>
    private void EmitTerminalDrainEvents()
    {
        if (_lastDrain.Count == 0) return;
        foreach (var r in _lastDrain)
        {
            if (r.Failure is null) _emit(new ScopeTeardownCompleted(r.ScopeId));
            else _emit(new ScopeTeardownFailed(r.ScopeId, r.Failure.Message));
        }
        _lastDrain = Array.Empty<ScopeTeardownResult>();
    }

    /// <summary>Fires every due timer in deadline order: commit its held message and record the outcome.</summary>
    private void OnTimerFired(TimerFired a)
    {
        if (_stopping) return; // defensive — hard-stop cancels the clock first
        // All due timers fire from one wakeup in deadline order, ties broken by arming order, not
        // just the timer named by the event.
        var due = _armedTimers.Values.Where(t => t.Deadline <= _clock.UtcNow).OrderBy(t => t.Deadline).ThenBy(t => t.Id.Value).ToList();
        foreach (var tmr in due)
        {
            _armedTimers.Remove(tmr.Id);
            // The fired timer's token source is disposed now, because no later stop will see it.
            tmr.Wakeup.Cancel(); tmr.Wakeup.Dispose();
            _armedActivations.Remove((tmr.NodeId, tmr.Ac));
            var (filled, parked) = CommitMessage(tmr.NodeId, tmr.OutputPort, tmr.Msg, tmr.Mc);
            _ledger.FireTimer(filled, parked);
            _outcomes.Record(tmr.NodeId, tmr.Ac, BranchOutcome.Produced, null);
            _emit(new NodeCompleted(tmr.NodeId, NodeResult.Emit(tmr.OutputPort, tmr.Msg.Payload), 0));
        }
    }

    /// <summary>
    /// Does this message belong to <paramref name="consumerNodeId"/>'s activation
    /// <paramref name="ac"/>? The consumer projects the full correlation without its own frame.
    /// </summary>
    private static bool MatchesActivation(Message m, string consumerNodeId, Correlation ac)
        => Correlation.FromMessage(m).WithoutSelf(consumerNodeId).Equals(ac);

    private bool IsInFlight(string nodeId, Correlation ac)
        => _inFlight.Values.Any(v => v.NodeId == nodeId && v.Ac.Equals(ac));

    private EdgeId? InboundEdge(string nodeId, string portName)
        => _edgeByInput.TryGetValue((nodeId, portName), out var e) ? e : null;

    private void PostCommitProgressed(EdgeId edgeId) => _mailbox.Writer.TryWrite(new CommitProgressed(edgeId));

    private ExecutionResult Complete(System.Diagnostics.Stopwatch overall, ExecutionStatus status)
    {
        // A flow's result must be explicit: if none resolved, the run failed.
        string? noResultError = null;
        // A flow with an input contract succeeds only if flow.result resolved. Flows without
        // flow.input need no result.
        if (_entryNodeId is not null && status == ExecutionStatus.Success && !_resultResolved)
        {
            status = ExecutionStatus.Failed;
            noResultError = "flow.result did not resolve — no official result";
        }
        // The error reported is the first recorded failure, falling back to the result node with
        // the no-result message.
        var errorSrc = _outcomes.Failures.Count > 0 ? _outcomes.Failures[0] : default;

        var execResult = new ExecutionResult(
            status: status,
            terminalPortValues: _store.Snapshot(),
            totalMilliseconds: overall.ElapsedMilliseconds,
            errorNode: status == ExecutionStatus.Failed ? (errorSrc.Item1 ?? _resultNodeId) : null,
            errorMessage: status == ExecutionStatus.Failed ? (errorSrc.Item2 ?? noResultError) : null,
            failures: _outcomes.Failures.Count > 0 ? _outcomes.Failures : null,
            skippedNodeIds: _outcomes.SkippedNodeIds.Count > 0 ? _outcomes.SkippedNodeIds : null,
            officialResult: _officialResult,
            hasOfficialResult: _resultResolved);
        _emit(new GraphCompleted(execResult));
        return execResult;
    }

    /// <summary>The input snapshot for a paused activation: port names → correlation-matching
    /// head payloads, never dequeued.</summary>
    private IReadOnlyDictionary<string, object?> PeekInputs(NodeModel node, Correlation mc)
    {
        var ac = mc.WithoutSelf(node.Id);
        var snapshot = new Dictionary<string, object?>();
        foreach (var p in node.Inputs)
            if (InboundEdge(node.Id, p.Name) is { } e
                && _edges[e].PeekMatching(m => MatchesActivation(m, node.Id, ac)) is { } msg)
                snapshot[p.Name] = msg.Payload;
        return snapshot;
    }

    private sealed record InFlight(string NodeId, Correlation Mc, Correlation Ac,
        System.Diagnostics.Stopwatch Sw, IReadOnlyDictionary<string, Message> Inputs);

    private sealed record EdgeTarget(string ToNode, string ToPort);

    /// <summary>A retried failure awaiting re-Start once a DoP permit frees.</summary>
    private sealed record RetryReady(string NodeId, Correlation Mc, Correlation Ac,
        IReadOnlyDictionary<string, Message> Inputs, bool PreDispatch, string Error);

    /// <summary>Placeholder inputs for an in-flight record before its inputs are gathered.</summary>
    private static readonly IReadOnlyDictionary<string, Message> EmptyInputs = new Dictionary<string, Message>();
}
