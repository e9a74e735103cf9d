using Evrizo.Core.Abstractions;
using Evrizo.Core.Graph;
using Evrizo.Core.Validation;

namespace Evrizo.Core.Execution;

/// <summary>One scope-pairing defect: what kind, for which scope id, at which nodes.</summary>
public sealed record ScopeFinding(ScopeFindingKind Kind, ScopeFindingTier Tier, string ScopeId, IReadOnlyList<string> NodeIds, string Detail);

/// <summary>The findings of a scope analysis, and for every node the scope ids whose region
/// holds it.</summary>
public sealed record ScopeAnalysisResult(IReadOnlyList<ScopeFinding> Findings,
    IReadOnlyDictionary<string, IReadOnlySet<string>> Membership);

/// <summary>
/// Pairs scope-begin nodes (a <see cref="ScopeKeys.ScopeId"/> parameter) with scope-end nodes
/// (a <see cref="ScopeKeys.ClosesScope"/> parameter naming the scope, or <c>true</c> together with
/// a scopeId) and checks each pair. A scope's region is its begin, its end, and every node on a
/// forward path between them. Checked: one begin and one end per id; the end is downstream of
/// the begin; neither sits in a loop body; the region's inner nodes wait for all their inputs;
/// and two regions that overlap nest one inside the other, since scopes close newest first.
/// </summary>
public static class ScopeAnalysis
{
    /// <summary>The analysis for a graph, membership included.</summary>
    public static ScopeAnalysisResult Compute(GraphModel graph, INodeRegistry registry) =>
        Analyze(graph, registry, LoopValidation.Analyze(graph, registry));

    /// <summary>
    /// The loop analysis supplies back edges and template references for the forward graph, and
    /// loop sets to flag scopes that open or close inside a loop body.
    /// </summary>
    internal static ScopeAnalysisResult Analyze(GraphModel graph, INodeRegistry registry, LoopAnalysisResult loops)
    {
        var findings = new List<ScopeFinding>();
        var begins = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var ends = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var node in graph.Nodes)
        {
            var scopeId = Param(node, ScopeKeys.ScopeId);
            var closes = Param(node, ScopeKeys.ClosesScope);
            // A node that carries both parameters counts only as an end, never as a begin.
            if (closes is not null)
            {
                // "true" in any letter case closes the node's own scopeId, so a scope literally
                // named "true" cannot be closed by name. "true" without a scopeId closes nothing
                // and is dropped here.
                var id = string.Equals(closes, "true", StringComparison.OrdinalIgnoreCase) ? scopeId : closes;
                if (id is not null) Add(ends, id, node.Id);
            }
            else if (scopeId is not null)
            {
                Add(begins, scopeId, node.Id);
            }
        }

        foreach (var (id, nodes) in begins.Where(kv => kv.Value.Count > 1))
            findings.Add(new ScopeFinding(ScopeFindingKind.ScopeIdCollision, ScopeFindingTier.PairShape, id, nodes,
                $"Scope id '{id}' is opened by {nodes.Count} nodes ({string.Join(", ", nodes)}); a scope id must be unique."));
        foreach (var (id, nodes) in ends.Where(kv => kv.Value.Count > 1))
            findings.Add(new ScopeFinding(ScopeFindingKind.DuplicateScopeEnd, ScopeFindingTier.PairShape, id, nodes,
                $"Scope '{id}' is closed by {nodes.Count} nodes ({string.Join(", ", nodes)}); a scope has exactly one end."));
        foreach (var (id, nodes) in begins.Where(kv => !ends.ContainsKey(kv.Key)))
            findings.Add(new ScopeFinding(ScopeFindingKind.UnpairedScopeBegin, ScopeFindingTier.PairShape, id, nodes,
                $"Scope '{id}' is opened by '{nodes[0]}' but no node closes it."));
        foreach (var (id, nodes) in ends.Where(kv => !begins.ContainsKey(kv.Key)))
            findings.Add(new ScopeFinding(ScopeFindingKind.UnpairedScopeEnd, ScopeFindingTier.PairShape, id, nodes,
                $"Node '{nodes[0]}' closes scope '{id}', which no node opens."));

        // Inputs that accept back edges are left out, so reachability cannot loop round a cycle
        // and make an upstream node look downstream.
        var forward = ForwardEdges(graph, loops);
        var membership = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var regions = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var (id, beginNodes) in begins)
        {
            // When begins collide, only the first one is used, and the pairing checks below are
            // skipped.
            var begin = beginNodes[0];
            var region = new HashSet<string>(StringComparer.Ordinal) { begin };
            // Only an id with exactly one begin and one end gets a full region and its checks.
            // Every other id's region is its first begin alone, which still counts for membership
            // and nesting.
            if (beginNodes.Count == 1 && ends.TryGetValue(id, out var endNodes) && endNodes.Count == 1)
            {
                var end = endNodes[0];
                var fromBegin = Reach(begin, forward.Successors);
                if (!fromBegin.Contains(end))
                {
                    findings.Add(new ScopeFinding(ScopeFindingKind.ScopeEndNotReached, ScopeFindingTier.Structural, id, new[] { begin, end },
                        $"Scope '{id}': its end '{end}' is not downstream of its begin '{begin}', so it may close before the scope opens."));
                }
                else
                {
                    // These are the nodes reachable from the begin that also reach the end.
                    // Example: with A→B→C, A→D, begin A and end C, the region is {A, B, C}; D is
                    // left out because it never reaches C.
                    region.UnionWith(fromBegin.Intersect(Reach(end, forward.Predecessors)));
                    region.Add(end);
                    CheckRegion(graph, registry, id, begin, end, region, findings);
                }
                // The loop checks run whether or not the end was reached.
                if (loops.InputLoopSet(begin).Count > 0)
                    findings.Add(new ScopeFinding(ScopeFindingKind.ScopeBeginInLoop, ScopeFindingTier.Structural, id, new[] { begin },
                        $"Scope '{id}' opens at '{begin}' inside a loop body; open scopes outside loops."));
                if (loops.InputLoopSet(end).Count > 0)
                    findings.Add(new ScopeFinding(ScopeFindingKind.ScopeEndInLoop, ScopeFindingTier.Structural, id, new[] { end },
                        $"Scope '{id}' closes at '{end}' inside a loop body; close scopes outside loops."));
            }
            regions[id] = region;
            foreach (var member in region)
            {
                if (!membership.TryGetValue(member, out var set)) membership[member] = set = new HashSet<string>(StringComparer.Ordinal);
                set.Add(id);
            }
        }

        // Ordinal order gives the same findings on every run; each pair is compared once and
        // reported under the smaller id.
        var ids = regions.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
        for (int i = 0; i < ids.Count; i++)
        {
            for (int j = i + 1; j < ids.Count; j++)
            {
                var a = regions[ids[i]];
                var b = regions[ids[j]];
                // Example: {A,B,C} and {B,C,D} share B and C but neither contains the other, so
                // they are flagged. {A,B,C,D} with {B,C} nests, and disjoint regions never
                // overlap.
                if (a.Overlaps(b) && !a.IsSupersetOf(b) && !b.IsSupersetOf(a))
                    findings.Add(new ScopeFinding(ScopeFindingKind.ScopeImproperNesting, ScopeFindingTier.Structural, ids[i],
                        a.Intersect(b).OrderBy(n => n, StringComparer.Ordinal).ToList(),
                        $"Scopes '{ids[i]}' and '{ids[j]}' overlap without one nesting inside the other; scopes close newest first."));
            }
        }

        return new ScopeAnalysisResult(findings,
            membership.ToDictionary(kv => kv.Key, kv => (IReadOnlySet<string>)kv.Value, StringComparer.Ordinal));
    }

    /// <summary>Inner nodes of a region must be AllOf: a node firing on any one input could run
    /// before the scope's process is ready, or after it was closed.</summary>
    private static void CheckRegion(GraphModel graph, INodeRegistry registry, string id, string begin, string end,
        HashSet<string> region, List<ScopeFinding> findings)
    {
        foreach (var node in graph.Nodes)
        {
            // The begin and end are exempt; only inner nodes must be AllOf.
            if (!region.Contains(node.Id) || node.Id == begin || node.Id == end) continue;
            // Activation depends on the node's own inputs and parameters, so it is asked per node,
            // not per type.
            var policy = registry.Create(node.TypeId).ActivationFor(node.Inputs, node.Parameters);
            if (policy.Kind != ActivationKind.AllOf)
                findings.Add(new ScopeFinding(ScopeFindingKind.ScopeRegionNotAllOf, ScopeFindingTier.Structural, id, new[] { node.Id },
                    $"Node '{node.Id}' inside scope '{id}' fires on any one input; nodes inside a scope must wait for all inputs."));
        }
    }

    /// <summary>
    /// Blank values count as absent and values are trimmed, so " s1 " and "s1" name the same scope.
    /// </summary>
    private static string? Param(NodeModel node, string name) =>
        node.Parameters.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;

    private static void Add(Dictionary<string, List<string>> map, string key, string nodeId)
    {
        if (!map.TryGetValue(key, out var list)) map[key] = list = new List<string>();
        list.Add(nodeId);
    }

    /// <summary>Data edges except those into back-edge inputs, plus template references.</summary>
    private static (Dictionary<string, List<string>> Successors, Dictionary<string, List<string>> Predecessors) ForwardEdges(GraphModel graph, LoopAnalysisResult loops)
    {
        var byId = new Dictionary<string, NodeModel>(StringComparer.Ordinal);
        // TryAdd keeps the first node when two share an id.
        foreach (var n in graph.Nodes) byId.TryAdd(n.Id, n);
        var successors = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var predecessors = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        void Edge(string from, string to)
        {
            // Edges that name an unknown node are dropped.
            if (!byId.ContainsKey(from) || !byId.ContainsKey(to)) return;
            Add(successors, from, to);
            Add(predecessors, to, from);
        }
        foreach (var c in graph.Connections)
        {
            // Skipping edges into back-edge ports cuts every loop cycle, so "downstream" follows
            // forward order.
            if (byId.TryGetValue(c.ToNode, out var to) && to.Inputs.Any(p => p.Name == c.ToPort && p.AcceptsBackEdge)) continue;
            Edge(c.FromNode, c.ToNode);
        }
        // A template reference counts as an edge from the referenced node to its consumer, which
        // puts the referenced node upstream.
        foreach (var (consumer, refs) in loops.TemplateRefs)
            foreach (var (refNode, _) in refs)
                Edge(refNode, consumer);
        return (successors, predecessors);
    }

    private static HashSet<string> Reach(string start, Dictionary<string, List<string>> next)
    {
        // The start is always in the result, so a node reaches itself; the seen set ends the walk
        // on cycles.
        var seen = new HashSet<string>(StringComparer.Ordinal) { start };
        var queue = new Queue<string>();
        queue.Enqueue(start);
        while (queue.Count > 0)
        {
            if (!next.TryGetValue(queue.Dequeue(), out var list)) continue;
            foreach (var n in list)
                if (seen.Add(n)) queue.Enqueue(n);
        }
        return seen;
    }
}
