using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Git;

/// <summary>Builds <see cref="GitRemoteNode"/> instances wired to a host-supplied process runner and credential store.</summary>
public sealed class GitRemoteNodeFactory : INodeFactory
{
    private readonly IProcessRunner _processRunner;
    private readonly ICredentialStore _credentials;

    /// <param name="processRunner">Process runner used to invoke <c>git</c>. Must not be <see langword="null"/>.</param>
    /// <param name="credentials">Credential store passed to each created node. Must not be <see langword="null"/>.</param>
    public GitRemoteNodeFactory(IProcessRunner processRunner, ICredentialStore credentials)
    {
        _processRunner = processRunner!;
        _credentials = credentials!;
        // Definition is taken from a throwaway node built with the same runner and store, so the
        // advertised ports and parameters match what Create later returns.
        Definition = NodeDefinition.FromNode(new GitRemoteNode(_processRunner, _credentials));
    }

    /// <inheritdoc />
    public NodeDefinition Definition { get; }

    /// <inheritdoc />
    public INode Create() => new GitRemoteNode(_processRunner, _credentials);
}
