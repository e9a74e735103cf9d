using Evrizo.Core.Abstractions;
using Evrizo.Core.Graph;
using Evrizo.Core.Validation;

namespace Evrizo.Core.Execution;

/// <summary>
/// The hard contract a graph must meet before anything else looks at it: every node type is
/// known; every connection joins an existing output to an existing input and each input has
/// at most one connection; a flow has at most one flow.input and one flow.result, and a
/// flow.input needs a flow.result; the contract ports have distinct names; nothing is wired into
/// flow.input.
/// </summary>
internal static class ContractValidation
{
    public static IReadOnlyList<FlowDiagnostic> Validate(GraphModel graph, INodeRegistry registry)
    {
        var diagnostics = new List<FlowDiagnostic>();
        var known = registry.AvailableNodes.Select(d => d.TypeId).ToHashSet(StringComparer.Ordinal);
        var nodesById = new Dictionary<string, NodeModel>(StringComparer.Ordinal);
        foreach (var node in graph.Nodes)
        {
            // With duplicate ids the first node wins, and connections are checked against it.
            // Duplicate ids are not reported here.
            nodesById.TryAdd(node.Id, node);
            if (!known.Contains(node.TypeId))
                diagnostics.Add(Error(DiagnosticCodes.UnknownTypeId, node.Id, null,
                    $"Node '{node.Id}' has unknown type '{node.TypeId}'."));
        }

        // Holds each input already wired. A second connection into it is reported, and the first
        // is kept.
        var wiredInputs = new HashSet<(string, string)>();
        foreach (var c in graph.Connections)
        {
            // Both ends are checked independently, so one connection can yield two diagnostics.
            if (!nodesById.TryGetValue(c.FromNode, out var from))
                diagnostics.Add(Error(DiagnosticCodes.ContractWiring, c.FromNode, c.FromPort,
                    $"Connection '{c.Id}' leaves from unknown node '{c.FromNode}'."));
            else if (from.Outputs.All(p => p.Name != c.FromPort))
                diagnostics.Add(Error(DiagnosticCodes.ContractWiring, c.FromNode, c.FromPort,
                    $"Connection '{c.Id}': node '{c.FromNode}' has no output '{c.FromPort}'."));

            if (!nodesById.TryGetValue(c.ToNode, out var to))
                diagnostics.Add(Error(DiagnosticCodes.ContractWiring, c.ToNode, c.ToPort,
                    $"Connection '{c.Id}' enters unknown node '{c.ToNode}'."));
            else if (to.Inputs.All(p => p.Name != c.ToPort))
                diagnostics.Add(Error(DiagnosticCodes.ContractWiring, c.ToNode, c.ToPort,
                    $"Connection '{c.Id}': node '{c.ToNode}' has no input '{c.ToPort}'."));
            else if (!wiredInputs.Add((c.ToNode, c.ToPort)))
                diagnostics.Add(Error(DiagnosticCodes.ContractWiring, c.ToNode, c.ToPort,
                    $"Input '{c.ToNode}.{c.ToPort}' has more than one incoming connection."));
        }

        // Unknown types are left out, so the registry is asked only about known ones and they are
        // not reported twice.
        var entries = graph.Nodes.Where(n => known.Contains(n.TypeId) && registry.IsFlowEntry(n.TypeId)).ToList();
        var results = graph.Nodes.Where(n => known.Contains(n.TypeId) && registry.IsFlowResult(n.TypeId)).ToList();
        // The first entry in graph order is kept, and each further one is reported.
        foreach (var extra in entries.Skip(1))
            diagnostics.Add(Error(DiagnosticCodes.ContractNodes, extra.Id, null,
                $"Node '{extra.Id}' is a second flow.input; a flow has at most one."));
        foreach (var extra in results.Skip(1))
            diagnostics.Add(Error(DiagnosticCodes.ContractNodes, extra.Id, null,
                $"Node '{extra.Id}' is a second flow.result; a flow has at most one."));
        // A flow.result without a flow.input is allowed. Only an input lacking a result is an
        // error.
        if (entries.Count > 0 && results.Count == 0)
            diagnostics.Add(Error(DiagnosticCodes.ContractNodes, entries[0].Id, null,
                $"Flow input '{entries[0].Id}' has no flow.result to deliver the flow's result."));

        // Every entry, including the extras reported above, is checked for duplicate names and
        // incoming connections.
        foreach (var entry in entries)
        {
            AddDuplicateNames(diagnostics, entry, entry.Outputs, "output");
            foreach (var c in graph.Connections.Where(c => c.ToNode == entry.Id))
                diagnostics.Add(Error(DiagnosticCodes.ContractScope, entry.Id, c.ToPort,
                    $"Flow input '{entry.Id}' is where the flow starts; connection '{c.Id}' may not enter it."));
        }
        foreach (var result in results)
            AddDuplicateNames(diagnostics, result, result.Inputs, "input");
        return diagnostics;
    }

    private static void AddDuplicateNames(List<FlowDiagnostic> diagnostics, NodeModel node, IReadOnlyList<PortDescriptor> ports, string side)
    {
        // Outputs a, b, a yield one diagnostic, for 'a'.
        foreach (var name in ports.GroupBy(p => p.Name, StringComparer.Ordinal).Where(g => g.Count() > 1).Select(g => g.Key))
            diagnostics.Add(Error(DiagnosticCodes.ContractNames, node.Id, name,
                $"Node '{node.Id}' declares the {side} '{name}' more than once."));
    }

    private static FlowDiagnostic Error(string code, string? nodeId, string? port, string detail) =>
        new(DiagnosticSeverity.Error, code, nodeId, port, detail);
}
