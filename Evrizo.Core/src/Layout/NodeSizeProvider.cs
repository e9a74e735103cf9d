using Evrizo.Core.Abstractions;
using Evrizo.Core.Graph;

namespace Evrizo.Core.Layout;

/// <summary>
/// Estimated on-canvas size of each node, for <see cref="LayeredLayout"/>: a title row wide enough
/// for the node type's display name, and one row per port pair, wide enough for the longest input
/// and output names side by side.
/// </summary>
public static class NodeSizeProvider
{
    private const double MinWidth = 160;
    private const double CharWidth = 7;
    private const double HeaderHeight = 36;
    private const double RowHeight = 22;
    private const double Padding = 16;

    public static Func<string, (double W, double H)> For(GraphModel graph, INodeRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(registry);
        Dictionary<string, (double W, double H)> sizes = new(StringComparer.Ordinal);

        foreach (NodeModel node in graph.Nodes)
        {
            string title;

            try
            {
                title = registry.GetDefinition(node.TypeId).Descriptor.DisplayName;
            }
            catch (UnknownNodeTypeException)
            {
                title = node.TypeId;
            }

            int rows = Math.Max(node.Inputs.Count, node.Outputs.Count);
            int inputChars = node.Inputs.Select(p => p.Name.Length).DefaultIfEmpty(0).Max();
            int outputChars = node.Outputs.Select(p => p.Name.Length).DefaultIfEmpty(0).Max();
            double width = Math.Max(MinWidth, Math.Max(title.Length, inputChars + outputChars + 4) * CharWidth + 2 * Padding);
            sizes[node.Id] = (width, HeaderHeight + rows * RowHeight + Padding);
        }

        return id => sizes.TryGetValue(id, out (double W, double H) size)
            ? size
            : (LayeredLayout.DefaultWidth, LayeredLayout.DefaultHeight);
    }
}
