/*
 * Hands out http.request nodes; the constructor builds one node only to derive Definition, and
 * each Create call returns a new node sharing the same injected client.
 */
using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Http;

/// <summary>Stateless factory for <c>http.request</c>, carrying the injected <see cref="IHttpClient"/>.</summary>
public sealed class HttpRequestNodeFactory : INodeFactory
{
    private readonly IHttpClient _httpClient;

    public HttpRequestNodeFactory(IHttpClient httpClient)
    {
        _httpClient = httpClient;
        Definition = NodeDefinition.FromNode(new HttpRequestNode(_httpClient));
    }

    public NodeDefinition Definition { get; }

    public INode Create() => new HttpRequestNode(_httpClient);
}
