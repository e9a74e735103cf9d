/*
 * Registers the container.run node: Definition comes from one throwaway instance, and each Create
 * call returns a new ContainerRunNode sharing the same process runner and credential store, with
 * the default id factory and environment reader.
 */
using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Container;

/// Creates ContainerRunNode instances for a shared kind.
public sealed class ContainerRunNodeFactory(
    IProcessRunner processRunner,
    ICredentialStore credentials) : INodeFactory
{
    private readonly IProcessRunner _processRunner = processRunner;
    private readonly ICredentialStore _credentials = credentials;

    public NodeDefinition Definition { get; } =
        NodeDefinition.FromNode(new ContainerRunNode(processRunner, credentials));

    public INode Create() =>
        new ContainerRunNode(_processRunner, _credentials);
}
