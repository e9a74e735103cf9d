using Evrizo.Core.Graph;

namespace Evrizo.Core.Execution;

/// <summary>
/// Shared trigger-source graph-shape validation — the gaps that, uncaught,
/// would <em>silently</em> break a source run, so they are rejected up front:
/// Gap 1 (a source's own parameters must not use <c>{{...}}</c> refs other than
/// <c>{{var.NAME}}</c>, because a source runs outside any logical run), and
/// Gap 2 (no ordinary non-Merge node may have two or more trigger sources reaching it;
/// multi-source fan-in must go through a Merge node).
///
/// <para>
/// IMPORTANT: this validation only sees the GRAPH. It cannot know whether a source is
/// <em>enabled</em>, so a source that will not actually run must be left out of
/// <c>sourceNodeIds</c> by the caller; otherwise it could trigger a
/// {@code SourceParamRef}/{@code MultiSourceFanIn} rejection for logic that never runs.
/// </para>
/// </summary>
internal static class SourceValidation
{
    /// <summary>
    /// Fail-fast form: throws (via the graph's own <see cref="InvalidOperationException"/>)
    /// at the FIRST violation. A no-op when <paramref name="sourceNodeIds"/> is empty.
    /// </summary>
    public static void Validate(
        GraphModel graph,
        IReadOnlySet<string> sourceNodeIds,
        IReadOnlySet<string> mergeNodeIds)
        => Validate(graph, sourceNodeIds, mergeNodeIds, new ThrowingSink(), collect: false);

    /// <summary>
    /// Sink-driven form. With a <see cref="CollectingSink"/> it accumulates EVERY graph
    /// defect; with a <see cref="ThrowingSink"/> it preserves the fail-fast behaviour.
    /// A no-op when <paramref name="sourceNodeIds"/> is empty — a non-source flow has
    /// nothing to check.
    /// </summary>
    public static void Validate(
        GraphModel graph,
        IReadOnlySet<string> sourceNodeIds,
        IReadOnlySet<string> mergeNodeIds,
        IDiagnosticSink sink,
        bool collect)
    {
        // Skips both passes; with no roots nothing can be reached by two sources, and there are no
        // source parameters to check.
        if (sourceNodeIds.Count == 0) return;

        RejectSourceParamNodeRefs(graph, sourceNodeIds, sink);
        // Runs even after a Gap 1 diagnostic, so a collecting sink receives both kinds of defect
        // in one pass.
        RejectMultiSourceFanIn(graph, sourceNodeIds, mergeNodeIds, sink);
    }

    /// <summary>
    /// Gap 1 — a source's OWN parameters must not use <c>{{...}}</c> refs other than
    /// <c>{{var.NAME}}</c>: a trigger source runs outside any logical run, so there is
    /// no node output to resolve such a ref against.
    /// </summary>
    private static void RejectSourceParamNodeRefs(
        GraphModel graph,
        IReadOnlySet<string> sourceNodeIds,
        IDiagnosticSink sink)
    {
        foreach (var node in graph.Nodes)
        {
            if (!sourceNodeIds.Contains(node.Id)) continue;
            foreach (var value in node.Parameters.Values)
            {
                if (value is null) continue;
                foreach (var (refNode, refKey) in TemplateResolver.ExtractReferences(value))
                {
                    // One diagnostic per extracted reference, so a parameter with two refs yields
                    // two SourceParamRef entries; var refs are assumed not to be returned by
                    // ExtractReferences.
                    sink.Invalid("SourceParamRef",
                        $"Source '{node.Id}' parameter references '{{{{{refNode}.{refKey}}}}}': " +
                        "a trigger source parameter may not reference another node's output " +
                        "(a source runs outside any logical run — only {{var.NAME}} refs are allowed).",
                        node.Id);
                }
            }
        }
    }

    /// <summary>
    /// Gap 2 — no ordinary non-Merge node may have two or more trigger sources
    /// reaching it. Fan-in of multiple sources must go through a MergeNode. A source
    /// reaches a node through any connection that does not end in a back-edge-accepting
    /// input, and through parameter references (producer to consumer), so reachability
    /// is computed with a BFS per source over that adjacency;
    /// a node reached by ≥2 distinct sources that is not a Merge node is invalid.
    /// </summary>
    private static void RejectMultiSourceFanIn(
        GraphModel graph,
        IReadOnlySet<string> sourceNodeIds,
        IReadOnlySet<string> mergeNodeIds,
        IDiagnosticSink sink)
    {
        var nodeIds = new HashSet<string>();
        foreach (var n in graph.Nodes) nodeIds.Add(n.Id);

        var byId = new Dictionary<string, NodeModel>();
        foreach (var n in graph.Nodes) byId[n.Id] = n;

        // Adjacency over every connection EXCEPT one INTO a back-edge-accepting input.
        // Non-back edges AND back-edges into unguarded inputs are included. Edges that
        // touch an unknown node are ignored.
        var adjacency = new Dictionary<string, List<string>>();
        void AddEdge(string from, string to)
        {
            if (!nodeIds.Contains(from) || !nodeIds.Contains(to)) return;
            if (!adjacency.TryGetValue(from, out var outs))
                adjacency[from] = outs = [];
            outs.Add(to);
        }

        foreach (var conn in graph.Connections)
        {
            // Target node not in the graph: AddEdge drops the connection, so it never counts as a
            // back-edge or as a reach.
            if (!byId.TryGetValue(conn.ToNode, out var toModel))
            {
                AddEdge(conn.FromNode, conn.ToNode);
                continue;
            }

            var toPortDescriptor = toModel.Inputs.FirstOrDefault(p => p.Name == conn.ToPort);
            // A port name that matches no declared input gives null here, so the connection is
            // kept as an ordinary edge.
            if (toPortDescriptor is { AcceptsBackEdge: true })
                continue; // legitimate back-edge — bounds the adjacency traversal

            AddEdge(conn.FromNode, conn.ToNode);
        }

        // A parameter reference of a non-source node adds an edge from the referenced
        // node to the referencing one.
        foreach (var node in graph.Nodes)
        {
            // Source parameters are skipped here so a source never gets an inbound edge from a
            // node it refers to; RejectSourceParamNodeRefs reports those refs.
            if (sourceNodeIds.Contains(node.Id)) continue; // source: its own params are gap 1
            foreach (var value in node.Parameters.Values)
            {
                if (value is null) continue;
                // Only the referenced node id becomes an edge; a ref to an unknown id such as a
                // var ref is dropped by AddEdge, since only graph node ids are kept.
                foreach (var (refNode, _) in TemplateResolver.ExtractReferences(value))
                    AddEdge(refNode, node.Id);
            }
        }

        // BFS from each source (and, once each, from every Merge node reached) over that adjacency.
        var reachedBy = new Dictionary<string, HashSet<string>>();
        // Every source starts as a BFS root; Merge nodes are queued later, so a Merge reached by
        // several sources is still walked only once.
        var toVisit = new Queue<string>(sourceNodeIds);
        var visitedSources = new HashSet<string>();
        var expandedMerges = new HashSet<string>();
        while (toVisit.Count > 0)
        {
            var source = toVisit.Dequeue();
            // A source listed twice, or a Merge root also in sourceNodeIds, is walked only once; a
            // repeat walk would add the same root to reachedBy and change no count.
            if (!visitedSources.Add(source)) continue;
            var reach = new HashSet<string> { source };
            var queue = new Queue<string>();
            queue.Enqueue(source);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                if (!adjacency.TryGetValue(current, out var outs)) continue;
                foreach (var to in outs)
                {
                    // Per-root visited set, so cycles through unguarded back-edges still end; the
                    // same node can be reached again by another root's walk.
                    if (!reach.Add(to)) continue;
                    if (mergeNodeIds.Contains(to))
                    {
                        // A Merge node LEGITIMATELY joins multiple sources, so it is
                        // NEVER a MultiSourceFanIn culprit and NEVER recorded as reached,
                        // and this source's BFS does not traverse past it. The Merge is
                        // instead expanded ONCE as its own BFS root (expandedMerges), so
                        // nodes downstream of it are attributed to the Merge rather than
                        // to each source feeding it.
                        if (expandedMerges.Add(to))
                            toVisit.Enqueue(to);
                        continue;
                    }
                    if (sourceNodeIds.Contains(to))
                        // Reached a different SOURCE: it is neither recorded nor expanded
                        // past — it is walked from its own BFS, so expanding it here would
                        // falsely attribute this source to what lies downstream of it.
                        continue;
                    else
                        (reachedBy.TryGetValue(to, out var armed) ? armed
                            : reachedBy[to] = []).Add(source);
                    queue.Enqueue(to);
                }
            }
        }

        // Merge nodes and other sources never enter reachedBy, so they can never be flagged here;
        // each flagged node yields exactly one diagnostic.
        foreach (var (node, sources) in reachedBy)
        {
            if (sources.Count > 1)
            {
                sink.Invalid("MultiSourceFanIn",
                    $"Node '{node}' depends on more than one trigger source — route multi-source " +
                    "fan-in through a MergeNode (a non-Merge join is not supported).",
                    node);
            }
        }
    }
}
