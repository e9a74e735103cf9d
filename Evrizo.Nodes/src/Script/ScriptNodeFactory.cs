/*
 * Builds the node definition once from a throwaway ScriptNode, then creates a fresh ScriptNode on
 * each Create call, all sharing the factory's process runner and credential store.
 */
using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Script;

public sealed class ScriptNodeFactory : INodeFactory
{
    private readonly IProcessRunner _processRunner;
    private readonly ICredentialStore _credentials;

    public ScriptNodeFactory(IProcessRunner processRunner, ICredentialStore credentials)
    {
        _processRunner = processRunner;
        _credentials = credentials;
        Definition = NodeDefinition.FromNode(new ScriptNode(_processRunner, _credentials));
    }

    public NodeDefinition Definition { get; }

    public INode Create() => new ScriptNode(_processRunner, _credentials);
}
