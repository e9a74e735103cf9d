using Evrizo.Core.Abstractions;

namespace Evrizo.Core.Execution;

/// <summary>
/// The node registry a session's scheduler sees: trigger-source types resolve to a
/// <see cref="TriggerSourceNode"/> (no inputs, the source's outputs), every other type to the
/// node registry.
/// </summary>
internal sealed class SessionNodeRegistry : INodeRegistry
{
    private readonly INodeRegistry _nodes;
    private readonly ITriggerSourceRegistry _sources;
    private readonly NodeDefinitionResolver _definitions;

    public SessionNodeRegistry(INodeRegistry nodes, ITriggerSourceRegistry sources)
    {
        _nodes = nodes;
        _sources = sources;
        _definitions = new NodeDefinitionResolver(nodes, sources);
    }

    public IReadOnlyList<NodeDefinition> AvailableNodes => _nodes.AvailableNodes.Concat(_sources.AvailableSources).ToList();

    public NodeDefinition GetDefinition(string typeId) => _definitions.GetDefinition(typeId);

    public INode Create(string typeId) =>
        _sources.IsSource(typeId) ? new TriggerSourceNode(_sources.GetDefinition(typeId)) : _nodes.Create(typeId);

    public bool IsFlowEntry(string typeId) => !_sources.IsSource(typeId) && _nodes.IsFlowEntry(typeId);

    public bool IsFlowResult(string typeId) => !_sources.IsSource(typeId) && _nodes.IsFlowResult(typeId);

    public IReadOnlyList<PortDescriptor> ResolveInputs(string typeId, IReadOnlyDictionary<string, string> parameters) =>
        _definitions.ResolveInputs(typeId, parameters);
}

/// <summary>
/// A trigger source standing in the graph as a node: it has the source's outputs and no inputs,
/// and it is never executed — its messages come from the source's own loop through the session.
/// </summary>
internal sealed class TriggerSourceNode : INode
{
    public TriggerSourceNode(NodeDefinition definition)
    {
        Descriptor = definition.Descriptor;
        Outputs = definition.Outputs;
        Parameters = definition.Parameters;
    }

    public NodeDescriptor Descriptor { get; }

    public IReadOnlyList<PortDescriptor> Inputs { get; } = Array.Empty<PortDescriptor>();

    public IReadOnlyList<PortDescriptor> Outputs { get; }

    public IReadOnlyList<ParameterDescriptor> Parameters { get; }

    public Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct) =>
        throw new InvalidOperationException($"Trigger source '{Descriptor.TypeId}' emits through its session and is never executed as a node.");
}
