namespace Evrizo.Core.Project;

/// <summary>
/// What one provider's scan found: its artifacts and the references between project files.
/// </summary>
public sealed record ProjectArtifactProviderResult(
    IReadOnlyList<ProjectArtifact> Artifacts, IReadOnlyList<ProjectReference> References);
