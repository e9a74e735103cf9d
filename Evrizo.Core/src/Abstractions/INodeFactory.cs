namespace Evrizo.Core.Abstractions;

/// <summary>Creates the nodes of one type.</summary>
public interface INodeFactory
{
    NodeDefinition Definition { get; }

    /// <summary>Must return a new instance on every call so that no state is shared between runs.</summary>
    INode Create();
}
