namespace Evrizo.Core.Project;

/// <summary>
/// Scans a project folder through every registered artifact provider, in the providers' order.
/// A provider that fails leaves its section empty and marks reference discovery incomplete.
/// </summary>
public sealed class ProjectScanner
{
    private readonly IReadOnlyList<IProjectArtifactProvider> _providers;
    private readonly ProjectManifestSerializer _manifests;

    public ProjectScanner(IEnumerable<IProjectArtifactProvider> providers, ProjectManifestSerializer manifests)
    {
        // OrderBy is stable, so providers with equal Order keep their registration order.
        _providers = providers.OrderBy(p => p.Order).ToList();
        _manifests = manifests;
    }

    public async Task<ProjectSnapshot> ScanAsync(string root, CancellationToken ct)
    {
        root = Path.GetFullPath(root);
        // A missing folder throws before the manifest or any provider is read.
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException($"No project folder at {root}.");

        var manifest = await _manifests.ReadAsync(root, ct);
        var sections = new List<ProjectSection>(_providers.Count);
        var references = new List<ProjectReference>();
        var complete = true;
        foreach (var provider in _providers)
        {
            IReadOnlyList<ProjectArtifact> artifacts;
            try
            {
                var result = await provider.ScanAsync(root, ct);
                artifacts = result.Artifacts;
                references.AddRange(result.References);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed provider still gets its section, left empty, so every provider appears
                // in the snapshot. Cancellation is not caught.
                artifacts = [];
                complete = false;
            }
            sections.Add(new ProjectSection(provider.KindId, provider.DisplayName, artifacts));
        }
        return new ProjectSnapshot(root, manifest, sections, references, complete);
    }
}
