using Evrizo.Core.Abstractions;

namespace Evrizo.Core.Project;

/// <summary>
/// The project's deployment documents, the files of its DEPLOYMENTS folder. They belong to the
/// runtime: they are listed without being read, and opening one needs the runtime.
/// </summary>
public sealed class OpaqueDeploymentArtifactProvider : IProjectArtifactProvider
{
    private readonly DirectoryProjectArtifactProvider _folder;

    public OpaqueDeploymentArtifactProvider(IFileSystem fileSystem) =>
        _folder = new DirectoryProjectArtifactProvider(
            fileSystem, "deployment", "DEPLOYMENTS", 200, "deployments", null, ProjectArtifactCapability.RuntimeRequired);

    public string KindId => _folder.KindId;
    public string DisplayName => _folder.DisplayName;
    public int Order => _folder.Order;
    public bool CanRewriteReferences => false;

    public Task<ProjectArtifactProviderResult> ScanAsync(string root, CancellationToken ct) => _folder.ScanAsync(root, ct);

    public Task<IReadOnlyList<string>> RewriteReferencesAsync(
        IReadOnlyList<ProjectReference> references,
        string newTargetPath,
        CancellationToken ct) => _folder.RewriteReferencesAsync(references, newTargetPath, ct);
}
