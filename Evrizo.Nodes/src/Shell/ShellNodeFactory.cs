/*
 * Builds the node definition once from a throwaway ShellNode, then creates a fresh ShellNode on
 * each Create call, all sharing the factory's process runner and credential store.
 */
using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Shell;

public sealed class ShellNodeFactory : INodeFactory
{
    private readonly IProcessRunner _processRunner;
    private readonly ICredentialStore _credentials;

    public ShellNodeFactory(IProcessRunner processRunner, ICredentialStore credentials)
    {
        _processRunner = processRunner;
        _credentials = credentials;
        Definition = NodeDefinition.FromNode(new ShellNode(_processRunner, _credentials));
    }

    public NodeDefinition Definition { get; }

    public INode Create() => new ShellNode(_processRunner, _credentials);
}
