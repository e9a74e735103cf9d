namespace Evrizo.Core.Project;

/// <summary>The project's own header, kept in <see cref="ProjectManifestSerializer.FileName"/> at its root.</summary>
public sealed record ProjectManifest(string Name, string Description);
