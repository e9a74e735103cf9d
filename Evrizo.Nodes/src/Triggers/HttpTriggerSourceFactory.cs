/*
 * Supplies HTTP trigger nodes. The definition is built once from one instance, and each Create
 * call returns a new node that shares the same credential store.
 */
using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Triggers;

public sealed class HttpTriggerSourceFactory : ITriggerSourceFactory
{
    private readonly ICredentialStore _credentials;

    public HttpTriggerSourceFactory(ICredentialStore credentials)
    {
        _credentials = credentials;
        Definition = NodeDefinition.FromSource(new HttpTriggerNode(_credentials));
    }

    public NodeDefinition Definition { get; }
    public ITriggerSource Create() => new HttpTriggerNode(_credentials);
}
