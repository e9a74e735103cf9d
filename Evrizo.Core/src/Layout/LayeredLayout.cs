using Evrizo.Core.Graph;

namespace Evrizo.Core.Layout;

/// <summary>
/// Left-to-right layered placement of a graph: each node sits one layer to the right of the
/// furthest node that feeds it, nodes in a layer are stacked top to bottom in an order that keeps
/// connections short, and layers are as wide and as far apart as their widest node needs, so no
/// two nodes overlap.
/// </summary>
/// <remarks>
/// Back-edges (connections into a port that accepts them, such as a looper's feedback) do not
/// push their target right; any other cycle is broken at the edge that closes it.
/// </remarks>
public static class LayeredLayout
{
    /// <summary>Size used for every node when the caller gives no size function.</summary>
    public const double DefaultWidth = 220;
    public const double DefaultHeight = 120;

    /// <summary>Left and top edge of the placed graph.</summary>
    private const double Origin = 40;

    /// <summary>Space between layers.</summary>
    private const double LayerGap = 80;

    /// <summary>Space between nodes of one layer.</summary>
    private const double NodeGap = 40;

    private const int OrderingSweeps = 8;

    /// <summary>
    /// Position (top-left corner) of every node, by node id.
    /// </summary>
    /// <param name="nodeSize">Width and height of a node by id; null uses the default size.</param>
    public static IReadOnlyDictionary<string, (double X, double Y)> Compute(
        GraphModel graph, Func<string, (double W, double H)>? nodeSize = null)
    {
        ArgumentNullException.ThrowIfNull(graph);
        nodeSize ??= _ => (DefaultWidth, DefaultHeight);

        List<string> ids = graph.Nodes.Select(n => n.Id).Distinct(StringComparer.Ordinal).ToList();
        Dictionary<string, int> index = new(StringComparer.Ordinal);

        for (int i = 0; i < ids.Count; i++)
        {
            index[ids[i]] = i;
        }

        List<int>[] successors = ForwardEdges(graph, index);
        int[] layer = Layers(successors);
        List<int>[] predecessors = Enumerable.Range(0, ids.Count).Select(_ => new List<int>()).ToArray();

        for (int from = 0; from < successors.Length; from++)
        {
            foreach (int to in successors[from])
            {
                predecessors[to].Add(from);
            }
        }

        List<List<int>> layers = Order(layer, successors, predecessors);
        (double W, double H)[] sizes = ids.Select(id => nodeSize(id)).ToArray();
        double[] heights = layers.Select(l => l.Sum(v => sizes[v].H) + NodeGap * Math.Max(0, l.Count - 1)).ToArray();
        double tallest = heights.Length == 0 ? 0 : heights.Max();
        Dictionary<string, (double X, double Y)> positions = new(StringComparer.Ordinal);
        double x = Origin;

        for (int l = 0; l < layers.Count; l++)
        {
            // Layers are centred on the tallest one, so a chain runs along one line.
            double y = Origin + (tallest - heights[l]) / 2;

            foreach (int v in layers[l])
            {
                positions[ids[v]] = (x, y);
                y += sizes[v].H + NodeGap;
            }

            x += (layers[l].Count == 0 ? 0 : layers[l].Max(v => sizes[v].W)) + LayerGap;
        }

        return positions;
    }

    /// <summary>
    /// Connections between distinct known nodes, less back-edges and less the edges that close a
    /// cycle in a depth-first walk, so what remains is acyclic.
    /// </summary>
    private static List<int>[] ForwardEdges(GraphModel graph, Dictionary<string, int> index)
    {
        List<int>[] edges = Enumerable.Range(0, index.Count).Select(_ => new List<int>()).ToArray();
        Dictionary<string, NodeModel> nodes = new(StringComparer.Ordinal);

        foreach (NodeModel node in graph.Nodes)
        {
            nodes.TryAdd(node.Id, node);
        }

        foreach (ConnectionModel c in graph.Connections)
        {
            if (!index.TryGetValue(c.FromNode, out int from) || !index.TryGetValue(c.ToNode, out int to) || from == to)
            {
                continue;
            }

            bool backEdge = nodes[c.ToNode].Inputs.Any(p => p.Name == c.ToPort && p.AcceptsBackEdge);

            if (!backEdge && !edges[from].Contains(to))
            {
                edges[from].Add(to);
            }
        }

        // 0 = unvisited, 1 = on the walk's stack, 2 = done.
        int[] state = new int[index.Count];

        for (int root = 0; root < index.Count; root++)
        {
            if (state[root] != 0)
            {
                continue;
            }

            Stack<(int Node, int Next)> stack = new();
            stack.Push((root, 0));
            state[root] = 1;

            while (stack.Count > 0)
            {
                (int v, int next) = stack.Pop();

                if (next < edges[v].Count)
                {
                    int w = edges[v][next];
                    stack.Push((v, next + 1));

                    if (state[w] == 1)
                    {
                        edges[v].RemoveAt(next);
                        stack.Pop();
                        stack.Push((v, next));
                    }
                    else if (state[w] == 0)
                    {
                        state[w] = 1;
                        stack.Push((w, 0));
                    }
                }
                else
                {
                    state[v] = 2;
                }
            }
        }

        return edges;
    }

    /// <summary>Longest-path layering: sources in layer 0, every node right of all it depends on.</summary>
    private static int[] Layers(List<int>[] successors)
    {
        int[] inDegree = new int[successors.Length];

        foreach (List<int> targets in successors)
        {
            foreach (int to in targets)
            {
                inDegree[to]++;
            }
        }

        int[] layer = new int[successors.Length];
        Queue<int> ready = new(Enumerable.Range(0, successors.Length).Where(v => inDegree[v] == 0));

        while (ready.Count > 0)
        {
            int v = ready.Dequeue();

            foreach (int to in successors[v])
            {
                layer[to] = Math.Max(layer[to], layer[v] + 1);

                if (--inDegree[to] == 0)
                {
                    ready.Enqueue(to);
                }
            }
        }

        return layer;
    }

    /// <summary>
    /// Nodes of each layer in stacking order: graph order first, then alternating sweeps that
    /// sort each layer by the mean position of its neighbours in the layer before it.
    /// </summary>
    private static List<List<int>> Order(int[] layer, List<int>[] successors, List<int>[] predecessors)
    {
        int count = layer.Length == 0 ? 0 : layer.Max() + 1;
        List<List<int>> layers = Enumerable.Range(0, count).Select(_ => new List<int>()).ToList();

        for (int v = 0; v < layer.Length; v++)
        {
            layers[layer[v]].Add(v);
        }

        double[] position = new double[layer.Length];

        void Number(List<int> nodes)
        {
            for (int i = 0; i < nodes.Count; i++)
            {
                position[nodes[i]] = i;
            }
        }

        layers.ForEach(Number);

        for (int sweep = 0; count > 1 && sweep < OrderingSweeps; sweep++)
        {
            bool down = sweep % 2 == 0;
            IEnumerable<int> sequence = down ? Enumerable.Range(1, count - 1) : Enumerable.Range(0, count - 1).Reverse();

            foreach (int l in sequence)
            {
                List<int>[] neighbours = down ? predecessors : successors;
                // A node without neighbours on that side keeps its place; OrderBy is stable, so
                // ties keep the current order.
                layers[l] = layers[l]
                    .OrderBy(v => neighbours[v].Count == 0 ? position[v] : neighbours[v].Average(n => position[n]))
                    .ToList();
                Number(layers[l]);
            }
        }

        return layers;
    }
}
