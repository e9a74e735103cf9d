using Evrizo.Core.Abstractions;
using Evrizo.Core.Execution;
using Evrizo.Core.Graph;

namespace Evrizo.Cli.Output;

/// <summary>
/// Picks a run's results from its port-value map: a node feeding nothing and referenced by
/// nothing is a leaf; a leaf with output ports reports its output values, a leaf without
/// output ports reports the values arriving on its connected inputs.
/// </summary>
internal sealed class ResultExtractor
{
    /// <summary>
    /// Extracts the leaf results of a completed run. Nodes are visited in id order with a
    /// <see cref="StringComparer.Ordinal"/> compare for determinism.
    /// </summary>
    public IReadOnlyList<FlowResult> Extract(
        GraphModel graph,
        IReadOnlyDictionary<(string NodeId, string Port), object?> portValues)
    {
        // Only ids in this set count as referenced, so a template naming a node absent from the
        // graph never hides a real node from the results.
        var graphNodeIds = graph.Nodes.Select(n => n.Id).ToHashSet();

        // Workflow inputs — every valid {{nodeId.<port>}} reference in any node parameter whose
        // nodeId matches a graph node. Deduped via HashSet.
        var referencedNodeIds = new HashSet<string>();

        // Leaf nodes — any source node on a wired connection path is excluded from output.
        var feedingNodeIds = new HashSet<string>();
        // Any node that is the source of a connection is not a leaf, whichever port the connection
        // leaves from.
        foreach (var conn in graph.Connections)
        {
            feedingNodeIds.Add(conn.FromNode);
        }

        foreach (var node in graph.Nodes)
        {
            foreach (var value in node.Parameters.Values)
            {
                if (value is null) continue;

                // A node used only through a template reference still feeds another node, so it is
                // excluded from the results just like a wired source.
                foreach (var (refNodeId, _) in TemplateResolver.ExtractReferences(value))
                {
                    // Only count references to nodes that exist in this graph.
                    if (graphNodeIds.Contains(refNodeId))
                    {
                        referencedNodeIds.Add(refNodeId);
                    }
                }
            }
        }

        var results = new List<FlowResult>();

        // Ordinal ordering keeps the result order independent of culture and of the order nodes
        // appear in the graph.
        foreach (var node in graph.Nodes.OrderBy(n => n.Id, StringComparer.Ordinal))
        {
            // Skip if feeding anything OR referenced as a reference source.
            if (feedingNodeIds.Contains(node.Id)) continue;
            if (referencedNodeIds.Contains(node.Id)) continue;

            if (node.Outputs.Count > 0)
            {
                // Type 1: Node with output ports — captured per port.
                foreach (var port in node.Outputs)
                {
                    // A port with no recorded value is skipped rather than reported as null, so a
                    // leaf may report fewer results than it declares ports.
                    if (portValues.TryGetValue((node.Id, port.Name), out var value))
                    {
                        results.Add(new FlowResult(node.Id, node.TypeId, port.Name, "output", value));
                    }
                }
            }
            else
            {
                // Type 2: Node without output ports, but connected INTO — emit as input.
                // Each declared input with an incoming connection reports the value on it.
                foreach (var port in node.Inputs)
                {
                    // Only the first connection into a port is used; any further connection into
                    // the same port is never reported.
                    var conn = graph.Connections.FirstOrDefault(x =>
                        x.ToNode == node.Id && x.ToPort == port.Name);
                    // The value is looked up on the source side of the connection, because that is
                    // where the run records it.
                    if (conn is not null &&
                        portValues.TryGetValue((conn.FromNode, conn.FromPort), out var value))
                    {
                        // A sink node with no outputs and no connected inputs produces no result
                        // at all.
                        results.Add(new FlowResult(node.Id, node.TypeId, port.Name, "input", value));
                    }
                }
            }
        }

        return results;
    }
}
