using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Flow;

/// <summary>Builds <see cref="FlowRunNode"/> instances wired to a host-supplied process runner.</summary>
public sealed class FlowRunNodeFactory : INodeFactory
{
    private readonly IProcessRunner _processRunner;

    /// <param name="processRunner">Process runner shared with other process nodes. Must not be <see langword="null"/>.</param>
    public FlowRunNodeFactory(IProcessRunner processRunner)
    {
        _processRunner = processRunner!;
        // Like the git factory, Definition is built from a sample node so the metadata matches
        // created instances.
        Definition = NodeDefinition.FromNode(new FlowRunNode(_processRunner));
    }

    /// <inheritdoc />
    public NodeDefinition Definition { get; }

    /// <inheritdoc />
    public INode Create() => new FlowRunNode(_processRunner);
}
