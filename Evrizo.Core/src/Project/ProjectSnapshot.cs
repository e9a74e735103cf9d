namespace Evrizo.Core.Project;

/// <summary>
/// What a scan of a project folder found: its manifest, one section per artifact provider, and
/// the references between the project's files.
/// </summary>
/// <param name="Manifest">The project's manifest; null when the folder has none.</param>
/// <param name="ReferenceDiscoveryComplete">False when some provider failed, so references may be missing.</param>
public sealed record ProjectSnapshot(
    string Root,
    ProjectManifest? Manifest,
    IReadOnlyList<ProjectSection> Sections,
    IReadOnlyList<ProjectReference> References,
    bool ReferenceDiscoveryComplete);

/// <summary>The artifacts one provider found, under the provider's kind and display name.</summary>
public sealed record ProjectSection(string KindId, string DisplayName, IReadOnlyList<ProjectArtifact> Artifacts);
