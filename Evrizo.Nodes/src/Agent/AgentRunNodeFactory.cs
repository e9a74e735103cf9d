using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Agent;

/// <summary>
/// Factory that produces the built-in <c>agent.run</c> node, dispatching to the
/// supplied <see cref="IAgentRunner"/>.
/// </summary>
public sealed class AgentRunNodeFactory : INodeFactory
{
    private readonly IAgentRunner _runner;
    private readonly ICredentialStore _credentials;

    /// <param name="runner">The configured agent runner.</param>
    /// <param name="credentials">Credential store handed to every created node.</param>
    public AgentRunNodeFactory(IAgentRunner runner, ICredentialStore credentials)
    {
        _runner = runner;
        _credentials = credentials;
        // The definition is taken from a throwaway node built with the same runner and
        // credentials, so it describes exactly what Create returns.
        Definition = NodeDefinition.FromNode(new AgentRunNode(_runner, _credentials));
    }

    public NodeDefinition Definition { get; }

    public INode Create()
    {
        // Each call returns a new node, while all nodes share one runner and one credential store.
        return new AgentRunNode(_runner, _credentials);
    }
}
