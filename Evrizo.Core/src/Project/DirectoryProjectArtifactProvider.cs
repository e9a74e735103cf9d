using Evrizo.Core.Abstractions;

namespace Evrizo.Core.Project;

/// <summary>
/// The files of one project folder, such as SCRIPTS or INPUTS, as artifacts of one kind. The
/// folder is <c>locationFolder</c> below the root unless the manifest's
/// <see cref="ProjectManifest.Folders"/> names another under <c>settingsFolder</c>. A missing
/// folder gives an empty section. Nothing refers to these files, so there is nothing to rewrite.
/// </summary>
public sealed class DirectoryProjectArtifactProvider : IProjectArtifactProvider
{
    private readonly IFileSystem _fileSystem;
    private readonly string _locationFolder;
    private readonly string _settingsFolder;
    private readonly Func<string, bool>? _filter;
    private readonly ProjectArtifactCapability _capability;

    /// <param name="filter">Which file paths to list; null lists every file.</param>
    public DirectoryProjectArtifactProvider(
        IFileSystem fileSystem,
        string declarationKind,
        string locationFolder,
        int categoryOrder,
        string settingsFolder,
        Func<string, bool>? filter,
        ProjectArtifactCapability capability = ProjectArtifactCapability.Available)
    {
        _fileSystem = fileSystem;
        KindId = declarationKind;
        _locationFolder = locationFolder;
        Order = categoryOrder;
        _settingsFolder = settingsFolder;
        _filter = filter;
        _capability = capability;
    }

    public string KindId { get; }
    public string DisplayName => _locationFolder;
    public int Order { get; }
    public bool CanRewriteReferences => false;

    public async Task<ProjectArtifactProviderResult> ScanAsync(string root, CancellationToken ct)
    {
        var folder = Path.Combine(root, await FolderAsync(root, ct));
        var artifacts = !_fileSystem.DirectoryExists(folder)
            ? []
            : _fileSystem.EnumerateFiles(folder, "*")
                .Where(path => _filter is null || _filter(path))
                .Order(StringComparer.Ordinal)
                .Select(path => new ProjectArtifact(KindId, Path.GetFileName(path), path, null, _capability, null))
                .ToList();
        return new ProjectArtifactProviderResult(artifacts, []);
    }

    public Task<IReadOnlyList<string>> RewriteReferencesAsync(
        IReadOnlyList<ProjectReference> references,
        string newTargetPath,
        CancellationToken ct) => Task.FromResult<IReadOnlyList<string>>([]);

    private async Task<string> FolderAsync(string root, CancellationToken ct)
    {
        var manifest = Path.Combine(root, ProjectManifestSerializer.FileName);
        if (!_fileSystem.FileExists(manifest)) return _locationFolder;
        var folders = ProjectManifestSerializer.Parse(await _fileSystem.ReadAllBytesAsync(manifest, ct))?.Folders;
        return folders?.GetValueOrDefault(_settingsFolder) is { Length: > 0 } named ? named : _locationFolder;
    }
}
