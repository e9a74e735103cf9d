/*
 * Hands out AgentCliNode instances that share one process runner and credential store. The
 * constructor builds a node it does not keep, only to derive Definition, and each Create returns a
 * fresh node.
 */
using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Agent;

public sealed class AgentCliNodeFactory : INodeFactory
{
    private readonly IProcessRunner _processRunner;
    private readonly ICredentialStore _credentials;

    public AgentCliNodeFactory(IProcessRunner processRunner, ICredentialStore credentials)
    {
        _processRunner = processRunner;
        _credentials = credentials;
        Definition = NodeDefinition.FromNode(new AgentCliNode(_processRunner, credentials));
    }

    public NodeDefinition Definition { get; }

    public INode Create() => new AgentCliNode(_processRunner, _credentials);
}
