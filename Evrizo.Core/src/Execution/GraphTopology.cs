namespace Evrizo.Core.Execution;

/// <summary>Topological order of a dependency graph.</summary>
internal static class GraphTopology
{
    /// <summary>
    /// Kahn's sort: nodes with no pending predecessor first, ties in the order
    /// <paramref name="nodes"/> lists them. Edges naming an unknown node are ignored. Throws
    /// <see cref="GraphCycleException"/> when some nodes can never be ordered.
    /// </summary>
    public static IReadOnlyList<string> Sort(IEnumerable<string> nodes, IEnumerable<(string From, string To)> edges)
    {
        var order = nodes.ToList();
        var indegree = order.ToDictionary(n => n, _ => 0, StringComparer.Ordinal);
        var successors = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var (from, to) in edges)
        {
            if (!indegree.ContainsKey(from) || !indegree.ContainsKey(to)) continue;
            if (!successors.TryGetValue(from, out var list)) successors[from] = list = new List<string>();
            list.Add(to);
            indegree[to]++;
        }

        var ready = new Queue<string>(order.Where(n => indegree[n] == 0));
        var sorted = new List<string>(order.Count);
        while (ready.Count > 0)
        {
            var n = ready.Dequeue();
            sorted.Add(n);
            if (!successors.TryGetValue(n, out var next)) continue;
            foreach (var m in next)
                if (--indegree[m] == 0) ready.Enqueue(m);
        }

        if (sorted.Count < order.Count)
        {
            var stuck = order.Where(n => indegree[n] > 0).OrderBy(n => n, StringComparer.Ordinal);
            throw new GraphCycleException("The graph has a cycle through: " + string.Join(", ", stuck) + ".");
        }
        return sorted;
    }
}
