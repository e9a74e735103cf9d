namespace Evrizo.Core.Abstractions;

/// <summary>Looks up node type definitions by type id.</summary>
public interface INodeDefinitionProvider
{
    /// <summary>Throws <see cref="UnknownNodeTypeException"/> for an unknown type.</summary>
    NodeDefinition GetDefinition(string typeId);

    /// <summary>
    /// The inputs a node of <paramref name="typeId"/> has for <paramref name="parameters"/>;
    /// providers that know parameter-dependent inputs override the declared ones.
    /// </summary>
    IReadOnlyList<PortDescriptor> ResolveInputs(string typeId, IReadOnlyDictionary<string, string> parameters)
        => GetDefinition(typeId).Inputs;
}
