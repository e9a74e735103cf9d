namespace Evrizo.Core.Project;

/// <summary>
/// Provider-owned project artifact discovery. Flow-family providers bind
/// over the existing .flow.* family; desktop, MCP, and bridge providers can
/// surface their own graph/environment artifacts without making generic
/// project browsing flow-specific.
/// </summary>
public interface IProjectArtifactProvider
{
    string KindId { get; }
    string DisplayName { get; }
    int Order { get; }
    /// <summary>
    /// Pairs with RewriteReferencesAsync, but every provider must still implement that method to
    /// satisfy the interface, even one that reports false here.
    /// </summary>
    bool CanRewriteReferences { get; }

    Task<ProjectArtifactProviderResult> ScanAsync(string root, CancellationToken ct);
    Task<IReadOnlyList<string>> RewriteReferencesAsync(
        IReadOnlyList<ProjectReference> references,
        string newTargetPath,
        CancellationToken ct);
}

public enum ProjectArtifactCapability
{
    Available,
    RuntimeRequired
}
