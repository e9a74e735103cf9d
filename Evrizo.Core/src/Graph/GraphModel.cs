using Evrizo.Core.Abstractions;
using Evrizo.Core.Serialization;

namespace Evrizo.Core.Graph;

/// <summary>
/// A flow's nodes and connections. The engine only reads <see cref="Nodes"/> and
/// <see cref="Connections"/>; the editors change the graph through the members below, which keep
/// it consistent: every node's type is known to the definitions, ids are unique, and every
/// connection joins an existing output port to an existing input port.
/// </summary>
public sealed class GraphModel
{
    /// <summary>The parameter that makes a node a reference to an inner flow file.</summary>
    private const string FlowParameter = "flow";

    private readonly INodeDefinitionProvider _definitions;
    private readonly List<NodeModel> _nodes = [];
    private readonly List<ConnectionModel> _connections = [];
    private readonly Dictionary<string, int> _issued = new(StringComparer.Ordinal);

    public GraphModel(INodeDefinitionProvider definitions)
    {
        ArgumentNullException.ThrowIfNull(definitions);
        _definitions = definitions;
    }

    public IReadOnlyList<NodeModel> Nodes => _nodes;
    public IReadOnlyList<ConnectionModel> Connections => _connections;

    /// <summary>True when some node points at an inner flow file through its "flow" parameter.</summary>
    public bool HasFlowNodes => _nodes.Any(n => n.Parameters.ContainsKey(FlowParameter));

    /// <summary>
    /// Places a node of <paramref name="typeId"/> with every declared parameter at its default
    /// (an empty string when the parameter has none) and its ports resolved for those values.
    /// Without an id, the next free <c>n1</c>, <c>n2</c>, ... is used. Throws
    /// <see cref="UnknownNodeTypeException"/> for an unknown type and
    /// <see cref="ArgumentException"/> for a blank or taken id.
    /// </summary>
    public NodeModel AddNode(string typeId, double x, double y, string? id = null)
    {
        var definition = _definitions.GetDefinition(typeId);
        if (id is null)
        {
            id = NextId("n", _nodes.Select(n => n.Id));
        }
        else if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException("Node id must be non-empty.", nameof(id));
        }
        else if (FindNode(id) is not null)
        {
            throw new ArgumentException($"A node with id '{id}' already exists.", nameof(id));
        }

        var parameters = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var parameter in definition.Parameters)
            parameters[parameter.Name] = parameter.Default ?? "";
        var node = new NodeModel(id, typeId, x, y, parameters);
        node.Inputs = ResolveInputs(node);
        node.Outputs = ResolveOutputs(node);
        _nodes.Add(node);
        return node;
    }

    /// <summary>
    /// Removes the node and every connection touching it; returns those connections (empty when
    /// the id is unknown).
    /// </summary>
    public IReadOnlyList<ConnectionModel> RemoveNode(string nodeId)
    {
        var node = FindNode(nodeId);
        if (node is null) return [];
        var removed = _connections.Where(c => c.FromNode == nodeId || c.ToNode == nodeId).ToList();
        _connections.RemoveAll(removed.Contains);
        _nodes.Remove(node);
        return removed;
    }

    public void MoveNode(string nodeId, double x, double y)
    {
        var node = FindNode(nodeId) ?? throw new ArgumentException($"Unknown node '{nodeId}'.", nameof(nodeId));
        node.X = x;
        node.Y = y;
    }

    /// <summary>Connects two ports, or returns null when <see cref="TryConnect"/> refuses the link.</summary>
    public ConnectionModel? Connect(string fromNode, string fromPort, string toNode, string toPort)
        => TryConnect(fromNode, fromPort, toNode, toPort, out var connection, out _) ? connection : null;

    /// <summary>
    /// Adds a connection from an output port to an input port. It is refused, with the reason in
    /// <paramref name="error"/>, when either node or port does not exist, the same link already
    /// exists, the input already holds its maximum number of connections, or the id is taken.
    /// Without an id, the next free <c>c1</c>, <c>c2</c>, ... is used. The capacity override is
    /// stored as given; the validator judges its value.
    /// </summary>
    public bool TryConnect(string fromNode, string fromPort, string toNode, string toPort,
        out ConnectionModel? connection, out string? error, int? capacityOverride = null, string? id = null)
    {
        connection = null;
        error = CheckConnection(fromNode, fromPort, toNode, toPort, id);
        if (error is not null) return false;

        connection = new ConnectionModel(id ?? NextId("c", _connections.Select(c => c.Id)),
            fromNode, fromPort, toNode, toPort, capacityOverride);
        _connections.Add(connection);
        return true;
    }

    public bool Disconnect(string connectionId) => _connections.RemoveAll(c => c.Id == connectionId) > 0;

    /// <summary>
    /// Re-resolves the node's input ports for its current parameters and drops the connections
    /// into ports that no longer exist; returns the dropped connections.
    /// </summary>
    public IReadOnlyList<ConnectionModel> ReconcileInputs(string nodeId)
    {
        var node = FindNode(nodeId) ?? throw new ArgumentException($"Unknown node '{nodeId}'.", nameof(nodeId));
        node.Inputs = ResolveInputs(node);
        var names = node.Inputs.Select(p => p.Name).ToHashSet(StringComparer.Ordinal);
        var dropped = _connections.Where(c => c.ToNode == nodeId && !names.Contains(c.ToPort)).ToList();
        _connections.RemoveAll(dropped.Contains);
        return dropped;
    }

    /// <summary>
    /// Re-resolves the node's output ports for its current parameters and drops the connections
    /// out of ports that no longer exist; returns the dropped connections.
    /// </summary>
    public IReadOnlyList<ConnectionModel> ReconcileOutputs(string nodeId)
    {
        var node = FindNode(nodeId) ?? throw new ArgumentException($"Unknown node '{nodeId}'.", nameof(nodeId));
        node.Outputs = ResolveOutputs(node);
        var names = node.Outputs.Select(p => p.Name).ToHashSet(StringComparer.Ordinal);
        var dropped = _connections.Where(c => c.FromNode == nodeId && !names.Contains(c.FromPort)).ToList();
        _connections.RemoveAll(dropped.Contains);
        return dropped;
    }

    /// <summary>
    /// Returns the document's graph in its stored shape, together with its variables. Inner-flow
    /// references are stored relative to the folder of <paramref name="path"/>, so a flow and the
    /// inner flows beside or below it can move together: an absolute "flow" path inside that
    /// folder becomes relative, while paths elsewhere and relative paths are kept. The result is a
    /// new graph; the document's graph is left unchanged.
    /// </summary>
    public (GraphModel Graph, IReadOnlyDictionary<string, string> Variables) FlattenWithVariables(FlowDocument document, string path)
    {
        ArgumentNullException.ThrowIfNull(document);
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        var source = document.Graph;
        var copy = new GraphModel(source._definitions);
        foreach (var node in source._nodes)
        {
            var parameters = new Dictionary<string, string>(node.Parameters, StringComparer.Ordinal);
            if (folder is not null && parameters.TryGetValue(FlowParameter, out var inner))
                parameters[FlowParameter] = StoredFlowPath(folder, inner);
            copy._nodes.Add(new NodeModel(node.Id, node.TypeId, node.X, node.Y, parameters)
            {
                Inputs = node.Inputs,
                Outputs = node.Outputs,
            });
        }
        copy._connections.AddRange(source._connections);
        var variables = new Dictionary<string, string>(document.Variables, StringComparer.Ordinal);
        return (copy, variables);
    }

    private static string StoredFlowPath(string folder, string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || !Path.IsPathFullyQualified(value)) return value ?? "";
        var relative = Path.GetRelativePath(folder, value);
        // A path that has to climb out of the folder, or sits on another drive, stays absolute.
        var outside = Path.IsPathFullyQualified(relative)
            || relative == ".."
            || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
        return outside ? value : relative;
    }

    private string? CheckConnection(string fromNode, string fromPort, string toNode, string toPort, string? id)
    {
        if (id is not null && (string.IsNullOrWhiteSpace(id) || _connections.Any(c => c.Id == id)))
            return string.IsNullOrWhiteSpace(id) ? "Connection id must be non-empty." : $"A connection with id '{id}' already exists.";
        var source = FindNode(fromNode);
        if (source is null) return $"Unknown source node '{fromNode}'.";
        var target = FindNode(toNode);
        if (target is null) return $"Unknown target node '{toNode}'.";
        if (source.Outputs.All(p => p.Name != fromPort))
            return $"Node '{fromNode}' has no output '{fromPort}'.";
        var input = target.Inputs.FirstOrDefault(p => p.Name == toPort);
        if (input is null) return $"Node '{toNode}' has no input '{toPort}'.";
        if (_connections.Any(c => c.FromNode == fromNode && c.FromPort == fromPort && c.ToNode == toNode && c.ToPort == toPort))
            return $"{fromNode}.{fromPort} is already connected to {toNode}.{toPort}.";
        var existing = _connections.Count(c => c.ToNode == toNode && c.ToPort == toPort);
        if (input.MaxConnections > 0 && existing >= input.MaxConnections)
            return $"Input {toNode}.{toPort} accepts at most {input.MaxConnections} connection(s).";
        return null;
    }

    private IReadOnlyList<PortDescriptor> ResolveInputs(NodeModel node)
        => _definitions.ResolveInputs(node.TypeId, node.Parameters);

    /// <summary>
    /// Outputs that depend on parameters (<see cref="IDynamicOutputs"/>) need a node instance, which
    /// only a registry can create; other providers give the declared outputs.
    /// </summary>
    private IReadOnlyList<PortDescriptor> ResolveOutputs(NodeModel node)
        => _definitions is INodeRegistry registry && registry.Create(node.TypeId) is IDynamicOutputs dynamic
            ? dynamic.ResolveOutputs(node.Parameters)
            : _definitions.GetDefinition(node.TypeId).Outputs;

    private NodeModel? FindNode(string nodeId) => _nodes.FirstOrDefault(n => n.Id == nodeId);

    /// <summary>
    /// One past the highest number used or issued so far after <paramref name="prefix"/>, so an id
    /// freed by a removal is not handed to a different node or connection later.
    /// </summary>
    private string NextId(string prefix, IEnumerable<string> taken)
    {
        var highest = _issued.GetValueOrDefault(prefix);
        foreach (var id in taken)
        {
            if (id.Length > prefix.Length && id.StartsWith(prefix, StringComparison.Ordinal)
                && int.TryParse(id.AsSpan(prefix.Length), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var number))
                highest = Math.Max(highest, number);
        }
        _issued[prefix] = highest + 1;
        return prefix + (highest + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
