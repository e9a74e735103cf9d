/*
 * Validates the loop and scatter structure of a graph of nodes and connections, and does all its
 * work inside the constructor. Connections are first split into forward edges and back-edges,
 * depending on whether the target input port accepts back-edges. Parameter template references are
 * gathered as extra dependencies. RunChecks then runs the checks in a fixed order, because the
 * scope computation needs an acyclic forward graph and the later scope checks need an untainted
 * scope map. The dictionaries built along the way (per-node input scope, per-port output scope,
 * scatter-to-gather map) are read later through the internal accessors and Analyze. In throwing
 * mode, cycle and scatter exceptions are not caught; in collecting mode they become sink
 * diagnostics and the remaining independent checks still run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Graph;
using Evrizo.Core.Validation;

namespace Evrizo.Core.Execution;

/// <summary>
/// Loop validation: back-edge classification, the acyclicity check that runs *after* it,
/// the Looper return-path check, the multi-message fan-out guard, a per-port loop-scope
/// computation plus a cross-check, and the scatter/gather span check.
///
/// Loop scope: per output port, the set of Loopers enclosing it. A Looper's `loop`
/// output carries the input set ∪ {Looper}; its `done` output carries the input set itself.
/// Every other node takes the scope of its first inbound data edge, reports inbound edges
/// that disagree, and passes the scope on to all its outputs. The cross-check verifies
/// every wired data edge agrees with it:
///   * a wired data edge must match the consumer's scope exactly (loop-invariant inputs
///     to a body must use a template ref);
///   * a back-edge into a Looper's feedback/break must match the Looper's body
///     scope exactly (exactly one traversal of the Looper per iteration);
///   * a template-ref source must be same-scope or shallower (broadcast).
/// </summary>
public sealed class LoopValidation
{
    private readonly GraphModel _graph;
    private readonly Dictionary<string, NodeModel> _nodesById;
    /// <summary>
    /// One implementation per node id, created from the registry by the node's TypeId; it supplies
    /// the activation, the scatter outputs and the merge mode used by the checks.
    /// </summary>
    private readonly Dictionary<string, INode> _impls;
    private readonly IDiagnosticSink _sink;
    /// <summary>
    /// True in collecting mode; it gates the exception filters in RunAcyclic and RunScatter, so in
    /// throwing mode those exceptions propagate out of the constructor.
    /// </summary>
    private readonly bool _collect;

    private readonly HashSet<(string Node, string Port)> _backEdgeTargets = new();
    private readonly List<ConnectionModel> _forwardConnections = new();
    private readonly List<ConnectionModel> _backEdges = new();
    /// <summary>
    /// Keyed by the consuming node's id; each list holds distinct (source node, source port) pairs
    /// named in that node's parameters, only for source nodes present in the graph.
    /// </summary>
    private readonly Dictionary<string, List<(string SourceNode, string SourcePort)>> _templateRefs = new();
    /// <summary>
    /// Scope of each node's inputs, as computed by ComputeScopeFixpoint; for a Looper this is its
    /// entry scope.
    /// </summary>
    private readonly Dictionary<string, IReadOnlySet<string>> _inputLoopSet = new();
    /// <summary>
    /// Scope per output port; a Looper has separate 'loop' and 'done' entries, and every other node
    /// has the same set on each declared output.
    /// </summary>
    private readonly Dictionary<(string Node, string Port), IReadOnlySet<string>> _outputLoopSet = new();
    /// <summary>
    /// Filled by CheckScatterGather: for each scatter output port, the gather nodes its span
    /// reaches.
    /// </summary>
    private readonly Dictionary<(string Node, string Port), IReadOnlySet<string>> _scatterGathers = new();

    /// <summary>
    /// Shared empty scope. Union copies before adding, so this instance is never written to.
    /// </summary>
    private static readonly IReadOnlySet<string> Empty = new HashSet<string>();

    /// <summary>Throwing mode — keeps the fail-fast contract for the engine.</summary>
    public LoopValidation(GraphModel graph, INodeRegistry registry)
        : this(graph, registry, new ThrowingSink(), collect: false) { }

    /// <summary>Collecting mode — drives CheckGraph; reports every violation it can.</summary>
    internal static IReadOnlyList<FlowDiagnostic> Collect(GraphModel graph, INodeRegistry registry)
    {
        // The instance is discarded; everything it found reaches the caller through the sink.
        var sink = new CollectingSink();
        _ = new LoopValidation(graph, registry, sink, collect: true);
        return sink.Diagnostics;
    }

    private LoopValidation(GraphModel graph, INodeRegistry registry, IDiagnosticSink sink, bool collect)
    {
        _sink = sink;
        _collect = collect;
        _graph = graph;
        // ToDictionary throws on a duplicate node id, so duplicate ids stop construction before
        // any check runs.
        _nodesById = graph.Nodes.ToDictionary(n => n.Id);
        // Instances are created once here and reused by IsLooper, IsScatterSource and
        // IsGatherNode.
        _impls = _nodesById.Keys.ToDictionary(id => id, id => registry.Create(_nodesById[id].TypeId));
        // Order matters: RunChecks reads the edge split and the template-ref map, and these two
        // calls build both before it runs.
        ClassifyEdges();
        CollectTemplateRefs();
        RunChecks();
    }

    /// <summary>Full loop analysis — computed even when checks fail collectingly.</summary>
    internal static LoopAnalysisResult Analyze(GraphModel graph, INodeRegistry registry)
    {
        // Always collecting, so the dictionaries are filled as far as the checks got; the two
        // flags tell the caller whether the scope maps can be relied on.
        var v = new LoopValidation(graph, registry, new CollectingSink(), collect: true);
        return new LoopAnalysisResult(
            v._inputLoopSet.ToDictionary(kv => kv.Key, kv => kv.Value),
            v._outputLoopSet.ToDictionary(kv => kv.Key, kv => kv.Value),
            v._templateRefs.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<(string, string)>)kv.Value.ToList()),
            !v._scopeTainted,
            v._cyclic);
    }

    private void RunChecks()
    {
        RunAcyclic();
        CheckNoMultiMessageFanOut();
        // Scope computation topo-sorts forward edges, so it runs only after the acyclic check
        // passes; the cross-checks then need every node to have a single agreed scope.
        if (!_cyclic)
        {
            ComputeScopeFixpoint();
            if (!_scopeTainted)
            {
                CheckWiredDataEdgeScope();
                CheckBackEdgeScope();
            }
        }
        // Return paths use only edge reachability, not scopes, so this runs even on a cyclic or
        // tainted graph; the visited set in the BFS keeps it finite on cycles.
        CheckReturnPaths();
        // Template-ref and scatter checks compare scopes, so they too need a sound scope map.
        if (!_cyclic && !_scopeTainted)
        {
            CheckTemplateRefScope();
            RunScatter();
        }
    }

    /// <summary>
    /// Set by RunAcyclic and ComputeScopeFixpoint respectively; RunChecks uses them to skip
    /// dependent checks, and Analyze reports them.
    /// </summary>
    private bool _cyclic;
    private bool _scopeTainted;

    private void RunAcyclic()
    {
        // A cycle surfaces from the topological sort as GraphCycleException; without the collect
        // flag it escapes the constructor.
        try { CheckAcyclicMinusBackEdges(); }
        catch (GraphCycleException) when (_collect)
        {
            // Keep going: the fan-out and return-path checks are independent
            // signals worth reporting too.
            _sink.Cycle();
            _cyclic = true;
        }
    }

    private void RunScatter()
    {
        // All scatter violations throw InvalidGraphException, so in collecting mode at most one
        // ScatterGather diagnostic comes from a run.
        try { CheckScatterGather(); }
        catch (InvalidGraphException ex) when (_collect) { _sink.Invalid("ScatterGather", ex.Message); }
    }

    /// <summary>Loop stack of the nodes feeding a node's wired inputs.</summary>
    internal IReadOnlySet<string> InputLoopSet(string nodeId) =>
        _inputLoopSet.GetValueOrDefault(nodeId, Empty);

    /// <summary>Loop stack of an output port (a Looper's loop vs done differ).</summary>
    internal IReadOnlySet<string> OutputLoopSet(string nodeId, string port) =>
        _outputLoopSet.TryGetValue((nodeId, port), out var s) ? s : InputLoopSet(nodeId);

    /// <summary>Split directed edges into forward edges and back-edges.</summary>
    private void ClassifyEdges()
    {
        // A connection is a back-edge only when its target port is declared with AcceptsBackEdge;
        // a port name not found on the target node falls to the forward list. A ToNode missing
        // from the graph throws KeyNotFoundException from the indexer.
        foreach (var c in _graph.Connections)
        {
            var toNode = _nodesById[c.ToNode];
            var inputDesc = toNode.Inputs.FirstOrDefault(p => p.Name == c.ToPort);
            if (inputDesc is not null && inputDesc.AcceptsBackEdge)
            {
                _backEdgeTargets.Add((c.ToNode, c.ToPort));
                _backEdges.Add(c);
            }
            else
            {
                _forwardConnections.Add(c);
            }
        }
    }

    /// <summary>Collect <c>{{nodeId.portName}}</c> references to known nodes and build the template-ref edge list.</summary>
    private void CollectTemplateRefs()
    {
        foreach (var node in _graph.Nodes)
        {
            foreach (var value in node.Parameters.Values)
            {
                if (value is null) continue;
                foreach (var (srcNode, srcPort) in TemplateResolver.ExtractReferences(value))
                {
                    // References to unknown node ids are dropped; the port name is not checked
                    // against the source node.
                    if (!_nodesById.ContainsKey(srcNode)) continue;
                    if (!_templateRefs.TryGetValue(node.Id, out var list))
                        list = _templateRefs[node.Id] = new List<(string, string)>();
                    // Deduplicates per consumer, so the same ref used in several parameters yields
                    // one dependency edge.
                    if (!list.Contains((srcNode, srcPort)))
                        list.Add((srcNode, srcPort));
                }
            }
        }
    }

    /// <summary>
    /// A Looper is recognised by behaviour: its implementation reports AnyOf activation for the
    /// node's inputs and parameters, and at least one input accepts back-edges. This is recomputed
    /// on every call.
    /// </summary>
    private bool IsLooper(string nodeId)
    {
        var node = _nodesById[nodeId];
        var activation = _impls[nodeId].ActivationFor(node.Inputs, node.Parameters);
        return activation.Kind == ActivationKind.AnyOf
               && node.Inputs.Any(p => p.AcceptsBackEdge);
    }

    private static bool IsAfterPort(string nodeId, string port) => false;

    // ---- Acyclicity after back-edge removal --------------

    private void CheckAcyclicMinusBackEdges()
    {
        // Forward edges plus one edge per template ref from source to consumer, so a reference
        // also imposes an ordering and a ref cycle is reported as a cycle too. Back-edges are left
        // out, which is what lets loops exist.
        var edges = new List<(string From, string To)>();
        foreach (var c in _forwardConnections)
            edges.Add((c.FromNode, c.ToNode));
        foreach (var (consumer, refs) in _templateRefs)
            foreach (var (srcNode, _) in refs)
                edges.Add((srcNode, consumer));

        // The sorted order is discarded; the call serves only for its cycle detection.
        GraphTopology.Sort(_nodesById.Keys, edges);
    }

    // ---- Multi-message fan-out guard -----------------------------

    private void CheckNoMultiMessageFanOut()
    {
        // Runs over all connections, back-edges included, and reports every edge whose source port
        // declares MaxBurst above 1; an unknown source port name gives a null descriptor and is
        // skipped.
        foreach (var c in _graph.Connections)
        {
            var fromNode = _nodesById[c.FromNode];
            var outputDesc = fromNode.Outputs.FirstOrDefault(p => p.Name == c.FromPort);
            if (outputDesc is not null && outputDesc.MaxBurst > 1)
            {
                _sink.Invalid("MultiMessageFanOut",
                    $"Connection '{c.Id}': source port '{c.FromNode}.{c.FromPort}' has MaxBurst {outputDesc.MaxBurst} > 1; " +
                     "multi-message fan-out is not supported (scatter/reassembly is a later milestone).",
                    node: c.FromNode, port: c.FromPort);
            }
        }
    }

    // ---- Loop scope: topo pass + cross-check ----------------------

    private void ComputeScopeFixpoint()
    {
        // Topo-sort over FORWARD edges only (back-edges and template refs excluded):
        // a Looper's loop scope must be computable before its body's.
        var forwardEdges = _forwardConnections.Select(c => (c.FromNode, c.ToNode));
        // Forward edges are a subset of the edges already sorted in RunAcyclic, and this method
        // runs only when that sort succeeded, so this sort meets no cycle.
        var topoOrder = GraphTopology.Sort(_nodesById.Keys, forwardEdges);

        // Groups forward data edges by target node in connection order; that order decides which
        // edge counts as first below.
        var inboundForward = new Dictionary<string, List<ConnectionModel>>();
        foreach (var c in _forwardConnections)
        {
            if (IsAfterPort(c.ToNode, c.ToPort)) continue; // after wires carry no data
            if (!inboundForward.TryGetValue(c.ToNode, out var list))
                inboundForward[c.ToNode] = list = new List<ConnectionModel>();
            list.Add(c);
        }

        // A single pass suffices: topological order guarantees each source's output scope is set
        // before its consumers are visited.
        foreach (var nodeId in topoOrder)
        {
            var node = _nodesById[nodeId];
            inboundForward.TryGetValue(nodeId, out var inbound);

            if (IsLooper(nodeId))
            {
                // A Looper's entry scope comes from its forward edge on the 'in' port; with none
                // it sits at top level (empty scope).
                var backInput = inbound?.FirstOrDefault(c => c.ToPort == "in");
                var enter = backInput is null ? Empty : OutputLoopSetOf(backInput.FromNode, backInput.FromPort);
                _inputLoopSet[nodeId] = enter;
                // Example: if 'in' is fed from a node at {A} and this Looper is B, then 'loop'
                // gets {A,B} and 'done' gets {A}, so nodes after 'done' leave B.
                _outputLoopSet[(nodeId, "loop")] = Union(enter, nodeId);
                _outputLoopSet[(nodeId, "done")] = enter;
            }
            else
            {
                var scope = Empty;
                if (inbound is { Count: > 0 })
                {
                    // The first inbound edge sets the scope; each further edge must give an equal
                    // set.
                    scope = OutputLoopSetOf(inbound[0].FromNode, inbound[0].FromPort);
                    foreach (var extra in inbound.Skip(1))
                    {
                        var other = OutputLoopSetOf(extra.FromNode, extra.FromPort);
                        if (!SetEquals(scope, other))
                        {
                            _sink.Invalid("LoopScope",
                                $"Node '{nodeId}': inbound data edges disagree on loop scope " +
                                $"({Describe(scope)} vs {Describe(other)}); overlapping non-nested loops are not supported.",
                                node: nodeId);
                            // Tainting skips the scope cross-checks, the template-ref check and
                            // the scatter check, and Analyze reports the scopes as unreliable.
                            _scopeTainted = true;
                            break; // scope is undefined from here on; stop honestly
                        }
                    }
                }
                // Even after a mismatch the node keeps the first edge's scope, so later nodes in
                // the pass still get a value.
                _inputLoopSet[nodeId] = scope;
                foreach (var output in node.Outputs)
                    _outputLoopSet[(nodeId, output.Name)] = scope;
            }
        }
    }

    private IReadOnlySet<string> OutputLoopSetOf(string nodeId, string port) =>
        _outputLoopSet.TryGetValue((nodeId, port), out var s)
            ? s
            // No entry for this port: fall back to the node's input scope.
            : _inputLoopSet.GetValueOrDefault(nodeId, Empty);

    private void CheckWiredDataEdgeScope()
    {
        foreach (var c in _forwardConnections)
        {
            if (IsAfterPort(c.ToNode, c.ToPort)) continue;
            var fromScope = OutputLoopSetOf(c.FromNode, c.FromPort);
            // Compared with the consumer's input scope, which for a Looper is its entry scope.
            // Example: a source at {A} wired into a node at ∅ is reported; such values must come
            // in by template ref.
            var toScope = _inputLoopSet[c.ToNode];
            if (!SetEquals(fromScope, toScope))
            {
                _sink.Invalid("LoopScope",
                    $"Connection '{c.Id}' ('{c.FromNode}.{c.FromPort}' -> '{c.ToNode}.{c.ToPort}'): " +
                     $"loop scope {Describe(fromScope)} does not match consumer scope {Describe(toScope)}; " +
                     "loop-invariant inputs to a body must enter via a template ref.",
                    node: c.ToNode, port: c.ToPort);
            }
        }
    }

    private void CheckBackEdgeScope()
    {
        foreach (var c in _backEdges)
        {
            var looper = c.ToNode;
            var fromScope = OutputLoopSetOf(c.FromNode, c.FromPort);
            // The body scope is the Looper's entry scope plus itself. Example: Looper L entered at
            // {A} has body {A,L}; a feedback from a node still inside an inner loop M ({A,L,M}) is
            // reported.
            var looperBody = Union(_inputLoopSet.GetValueOrDefault(looper, Empty), looper);
            if (!SetEquals(fromScope, looperBody))
            {
                _sink.Invalid("LoopScope",
                    $"Connection '{c.Id}' ('{c.FromNode}.{c.FromPort}' -> '{c.ToNode}.{c.ToPort}'): " +
                     $"back-edge scope {Describe(fromScope)} must equal the Looper's body scope {Describe(looperBody)}; " +
                     "a return must come from the Looper's own body (exit inner loops before breaking an outer).",
                    node: c.ToNode, port: c.ToPort);
            }
        }
    }

    private void CheckReturnPaths()
    {
        foreach (var looper in _nodesById.Keys.Where(IsLooper))
        {
            // Distinct source nodes of back-edges into this Looper's 'feedback' or 'break' ports.
            var returnSources = _backEdges
                .Where(c => c.ToNode == looper &&
                            (c.ToPort == "feedback" || c.ToPort == "break"))
                .Select(c => c.FromNode)
                .ToHashSet();
            if (returnSources.Count == 0)
            {
                _sink.Invalid("LoopReturn",
                    $"Looper '{looper}' has no return edge into 'feedback' or 'break'; the loop can never return.",
                    node: looper);
                continue;
            }
            // Each return source must be downstream of 'loop' along forward edges; every
            // unreachable source gets its own report.
            var reachable = ReachableFromLoopOutput(looper);
            foreach (var src in returnSources)
            {
                if (!reachable.Contains(src))
                {
                    _sink.Invalid("LoopReturn",
                        $"Looper '{looper}': return source '{src}' is not reachable from the 'loop' output; " +
                         "the loop body does not feed the return edge.",
                        node: looper);
                }
            }
        }
    }

    /// <summary>Forward-edge reachability from a Looper's <c>loop</c> output.</summary>
    private HashSet<string> ReachableFromLoopOutput(string looperId)
    {
        // Adjacency over forward edges only, rebuilt on each call.
        var adjacency = new Dictionary<string, List<string>>();
        foreach (var c in _forwardConnections)
        {
            if (!adjacency.TryGetValue(c.FromNode, out var l))
                adjacency[c.FromNode] = l = new List<string>();
            l.Add(c.ToNode);
        }

        var visited = new HashSet<string>();
        var queue = new Queue<string>();
        // Seeds are the targets of edges leaving the Looper's 'loop' port; the Looper itself
        // enters the set only if a forward path leads back to it.
        foreach (var c in _forwardConnections)
            if (c.FromNode == looperId && c.FromPort == "loop" && visited.Add(c.ToNode))
                queue.Enqueue(c.ToNode);
        while (queue.Count > 0)
        {
            var n = queue.Dequeue();
            if (adjacency.TryGetValue(n, out var neighbors))
                foreach (var next in neighbors)
                    if (visited.Add(next)) queue.Enqueue(next);
        }
        return visited;
    }

    /// <summary>
    /// A template ref must be same-scope or shallower (broadcast). Checked after the
    /// scope fixpoint so refs to back-edge sources (processed later in topo order) are
    /// also validated; loop-scope sets form a prefix chain, so subset = "shallower or equal".
    /// </summary>
    private void CheckTemplateRefScope()
    {
        foreach (var (consumer, refs) in _templateRefs)
        {
            var consumerScope = _inputLoopSet.GetValueOrDefault(consumer, Empty);
            foreach (var (srcNode, srcPort) in refs)
            {
                var srcScope = OutputLoopSetOf(srcNode, srcPort);
                // Example: a consumer at {A,B} may reference a source at ∅, {A} or {A,B}; a source
                // at {A,B,C} is reported.
                if (!IsSubsetOf(srcScope, consumerScope))
                {
                    _sink.Invalid("TemplateScope",
                        $"Node '{consumer}' references '{{{{{srcNode}.{srcPort}}}}}' whose loop scope {Describe(srcScope)} " +
                         $"is deeper than the consumer scope {Describe(consumerScope)}; a template ref must be same-scope or shallower (broadcast).",
                        node: consumer);
                }
            }
        }
    }

    private void CheckScatterGather()
    {
        // Every (node, port) pair listed in an implementation's ScatterOutputs; gathers are nodes
        // whose IOwnerInlineMerge implementation resolves to Gather mode.
        var scatterNodes = _nodesById.Keys.SelectMany(id => _impls[id].ScatterOutputs.Select(p => (Node: id, Port: p))).ToList();
        var gatherNodes = _nodesById.Keys.Where(IsGatherNode).ToHashSet();
        // With neither scatters nor gathers there is nothing to check.
        if (scatterNodes.Count == 0 && gatherNodes.Count == 0) return;

        // Downstream adjacency over ALL edges (forward + back); template refs are
        // scope refs, not data flow.
        var adjacency = new Dictionary<string, List<string>>();
        foreach (var c in _forwardConnections)
        {
            if (!adjacency.TryGetValue(c.FromNode, out var l)) adjacency[c.FromNode] = l = new List<string>();
            l.Add(c.ToNode);
        }
        foreach (var c in _backEdges)
        {
            if (!adjacency.TryGetValue(c.FromNode, out var l)) adjacency[c.FromNode] = l = new List<string>();
            l.Add(c.ToNode);
        }

        // G ⊇ gathers; fixpoint-add any node with at least one successor in G.
        var reaches = new HashSet<string>(gatherNodes);
        // After the loop, reaches holds every node from which some gather can be reached. Example:
        // with S→X→G, one sweep may add X and a later one S; a sweep that adds nothing ends it. A
        // node without outgoing edges is included only if it is a gather.
        bool grew;
        do
        {
            grew = false;
            foreach (var (n, outs) in adjacency)
            {
                if (reaches.Contains(n)) continue;
                if (outs.Any(reaches.Contains)) { reaches.Add(n); grew = true; }
            }
        } while (grew);

        // allScatter is the set of scatter ports, span the union of all scatters' spans, and
        // inSpan maps each gather to the scatter ports that reach it.
        var allScatter = scatterNodes.ToHashSet();
        var inSpan = new Dictionary<string, HashSet<(string, string)>>();
        var span = new HashSet<string>();
        foreach (var (node, port) in scatterNodes)
        {
            var scope = OutputLoopSetOf(node, port);
            var gathersHere = new HashSet<string>();
            var visited = new HashSet<string>();
            var queue = new Queue<string>();
            // The walk is seeded from the scatter port's own forward edges, then continues over
            // both forward edges and back-edges.
            foreach (var c in _forwardConnections.Where(c => c.FromNode == node && c.FromPort == port))
                if (visited.Add(c.ToNode)) queue.Enqueue(c.ToNode);
            while (queue.Count > 0)
            {
                var n = queue.Dequeue();
                // A gather closes the span: it is recorded for this scatter but not walked past,
                // so nodes after it lie outside the span.
                if (IsGatherNode(n))
                {
                    gathersHere.Add(n);
                    if (!inSpan.TryGetValue(n, out var inputs))
                    {
                        inputs = new HashSet<(string, string)>();
                        inSpan[n] = inputs;
                    }
                    inputs.Add((node, port));
                    continue;
                }
                // Reaching another scatter source before a gather throws; the n != node test lets
                // the walk pass back through this scatter's own node, e.g. over a back-edge.
                if (n != node && IsScatterSource(n))
                    throw new InvalidGraphException(
                        $"Node '{n}' is a Split inside the scatter span of '{node}.{port}' with no intervening " +
                         "gather; nested scatter is not supported (a second parts frame would overwrite the first).");
                // A span node with no path to any gather throws.
                if (!reaches.Contains(n))
                    throw new InvalidGraphException(
                        $"Scatter output '{node}.{port}' escapes: node '{n}' is on a path that does not reach a " +
                         "by-parts gather (every scattered element must be reassembled).");
                // span accumulates across all scatter ports, so the later checks see the union.
                span.Add(n);
                if (adjacency.TryGetValue(n, out var next))
                    foreach (var m in next)
                        if (visited.Add(m)) queue.Enqueue(m);
            }
            // A scatter whose walk found no gather throws.
            if (gathersHere.Count == 0)
                throw new InvalidGraphException(
                    $"Scatter output '{node}.{port}' is not gathered: no by-parts MergeNode (gatherBy=parts) " +
                     "is reachable from it. A scatter must be reassembled by a gather.");
            foreach (var g in gathersHere)
            {
                // Each gather's input scope must equal the scatter port's output scope.
                if (!SetEquals(_inputLoopSet.GetValueOrDefault(g, Empty), scope))
                    throw new InvalidGraphException(
                        $"Scatter '{node}.{port}' and its gather '{g}' are in different loop scopes " +
                         $"({Describe(scope)} vs {Describe(_inputLoopSet.GetValueOrDefault(g, Empty))}); a scatter and " +
                         "its gather must be in the same loop scope.");
            }
            // Recorded only once every gather of this scatter passed the scope test.
            _scatterGathers[(node, port)] = gathersHere;
        }

        // Every wired input into a span node must come from inside the span or from a scatter
        // port.
        foreach (var c in _forwardConnections)
            if (span.Contains(c.ToNode) && !span.Contains(c.FromNode)
                && !allScatter.Contains((c.FromNode, c.FromPort)))
                throw new InvalidGraphException(
                    $"Node '{c.ToNode}' is inside a scatter span but takes a wired input from '{c.FromNode}.{c.FromPort}', " +
                     "which does not carry the parts frame; a parts-invariant wired input would arrive at the wrong " +
                     "correlation and strand. All wired inputs to a scatter-span node must come from the scatter or within the span.");
        // Each gather must be reached by exactly one scatter port; zero or several throw.
        foreach (var gather in gatherNodes)
        {
            if (inSpan.TryGetValue(gather, out var srcs) && srcs.Count > 0)
            {
                if (srcs.Count > 1)
                    throw new InvalidGraphException(
                        $"By-parts gather '{gather}' is fed by {srcs.Count} scatters; a gather must reassemble exactly one.");
            }
            else
            {
                throw new InvalidGraphException(
                    $"By-parts gather '{gather}' is not fed by a scatter; its input must come from a SplitNode scatter.");
            }
        }

        // Template refs may not read a scatter port or any span node; gathers are never added to
        // span, so their outputs can be referenced.
        foreach (var (consumer, refs) in _templateRefs)
            foreach (var (srcNode, srcPort) in refs)
                if (span.Contains(srcNode) || allScatter.Contains((srcNode, srcPort)))
                    throw new InvalidGraphException(
                        $"Node '{consumer}' references '{{{{{srcNode}.{srcPort}}}}}', which carries a parts frame " +
                         "(a scatter output or an in-span node); reference the gathered output instead.");
    }

    /// <summary>
    /// A node is a scatter source when its implementation lists any scatter output.
    /// </summary>
    private bool IsScatterSource(string nodeId) => _impls[nodeId].ScatterOutputs.Count > 0;

    private bool IsGatherNode(string nodeId) =>
        _impls[nodeId] is IOwnerInlineMerge ibm
        && ibm.ResolveMergeMode(_nodesById[nodeId].Parameters) == MergeMode.Gather;

    internal IReadOnlyDictionary<(string Node, string Port), IReadOnlySet<string>> ScatterGathers => _scatterGathers;

    /// <summary>
    /// Returns the input set unchanged when it already holds the id, otherwise a new copy; the
    /// argument is never modified.
    /// </summary>
    private static IReadOnlySet<string> Union(IReadOnlySet<string> set, string add) =>
        set.Contains(add) ? set : new HashSet<string>(set) { add };

    /// <summary>
    /// Sound for sets, which hold no duplicates: equal counts plus containment of every element
    /// gives equality.
    /// </summary>
    private static bool SetEquals(IReadOnlySet<string> a, IReadOnlySet<string> b) =>
        a.Count == b.Count && a.All(b.Contains);

    /// <summary>
    /// Because loop scopes along one path nest, a subset here means same depth or shallower.
    /// </summary>
    private static bool IsSubsetOf(IReadOnlySet<string> sub, IReadOnlySet<string> sup) =>
        sub.All(sup.Contains);

    /// <summary>
    /// Members sorted ordinally so the same set always prints the same way, e.g. {A,B}, and ∅ when
    /// empty.
    /// </summary>
    private static string Describe(IReadOnlySet<string> set) =>
        set.Count == 0 ? "∅" : "{" + string.Join(",", set.OrderBy(s => s, StringComparer.Ordinal)) + "}";
}
