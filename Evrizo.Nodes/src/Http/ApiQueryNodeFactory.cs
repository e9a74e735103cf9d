/*
 * Creates ApiQueryNode instances that share the injected HTTP client and credential store.
 * Definition is built once from a node made in the constructor, while each Create call returns a
 * new node.
 */
using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Http;

public sealed class ApiQueryNodeFactory : INodeFactory
{
    private readonly IHttpClient _httpClient;
    private readonly ICredentialStore _credentials;

    public ApiQueryNodeFactory(IHttpClient httpClient, ICredentialStore credentials)
    {
        _httpClient = httpClient;
        _credentials = credentials;
        Definition = NodeDefinition.FromNode(new ApiQueryNode(_httpClient, _credentials));
    }

    public NodeDefinition Definition { get; }

    public INode Create() => new ApiQueryNode(_httpClient, _credentials);
}
