namespace Evrizo.Core.Abstractions;

/// <summary>The node types available to a program, and fresh node instances of them.</summary>
public interface INodeRegistry : INodeDefinitionProvider
{
    IReadOnlyList<NodeDefinition> AvailableNodes { get; }

    /// <summary>A new instance; throws <see cref="UnknownNodeTypeException"/> for an unknown type.</summary>
    INode Create(string typeId);

    bool IsFlowEntry(string typeId);

    bool IsFlowResult(string typeId);
}
