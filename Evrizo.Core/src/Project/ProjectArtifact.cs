namespace Evrizo.Core.Project;

/// <summary>
/// One item a project artifact provider found in a project.
/// </summary>
/// <param name="KindId">The kind of the providing <see cref="IProjectArtifactProvider"/>, e.g. "flow".</param>
/// <param name="Summary">One line about the artifact, when the provider can tell.</param>
/// <param name="Error">Why the artifact could not be read, when it could not.</param>
public sealed record ProjectArtifact(
    string KindId, string Name, string Path, string? Summary, ProjectArtifactCapability Capability, string? Error);
