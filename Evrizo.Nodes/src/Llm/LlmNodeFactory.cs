/*
 * Builds LLM nodes that share one client and credential store; a node built in the constructor
 * supplies the Definition, and Create returns a fresh node on each call.
 */
using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Llm;

public sealed class LlmNodeFactory : INodeFactory
{
    private readonly ILlmClient _client;
    private readonly ICredentialStore _credentials;

    public LlmNodeFactory(ILlmClient client, ICredentialStore credentials)
    {
        _client = client;
        _credentials = credentials;
        Definition = NodeDefinition.FromNode(new LlmNode(_client, _credentials));
    }

    public NodeDefinition Definition { get; }

    public INode Create() => new LlmNode(_client, _credentials);
}
