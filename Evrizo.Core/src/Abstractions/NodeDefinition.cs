namespace Evrizo.Core.Abstractions;

/// <summary>A node type's catalogue entry: its descriptor and its declared ports and parameters.</summary>
public sealed record NodeDefinition(
    NodeDescriptor Descriptor,
    IReadOnlyList<PortDescriptor> Inputs,
    IReadOnlyList<PortDescriptor> Outputs,
    IReadOnlyList<ParameterDescriptor> Parameters)
{
    public string TypeId => Descriptor.TypeId;

    /// <summary>The definition a node instance declares (its ports for default parameters).</summary>
    public static NodeDefinition FromNode(INode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        return new NodeDefinition(node.Descriptor, node.Inputs, node.Outputs, node.Parameters);
    }

    /// <summary>The definition of a trigger source, which has outputs but never inputs.</summary>
    public static NodeDefinition FromSource(ITriggerSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        return new NodeDefinition(source.Descriptor, [], source.Outputs, source.Parameters);
    }
}
