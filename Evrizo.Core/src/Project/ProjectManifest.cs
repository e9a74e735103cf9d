namespace Evrizo.Core.Project;

/// <summary>The project's own header, kept in <see cref="ProjectManifestSerializer.FileName"/> at its root.</summary>
/// <param name="Folders">
/// Where the project keeps a kind of file, keyed by the kind's settings name ("scripts", "inputs"),
/// relative to the root. A kind it does not name keeps its default folder.
/// </param>
public sealed record ProjectManifest(string Name, string Description, IReadOnlyDictionary<string, string>? Folders = null);
