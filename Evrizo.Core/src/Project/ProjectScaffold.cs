using Evrizo.Core.Abstractions;

namespace Evrizo.Core.Project;

/// <summary>What a new project starts with.</summary>
public enum ProjectTemplate
{
    /// <summary>The manifest and the SCRIPTS and INPUTS folders.</summary>
    Empty,
    /// <summary>As <see cref="Empty"/>, plus a blank <c>main.knodrflow</c>.</summary>
    Starter,
}

/// <summary>The folder of the new project, or why none was made.</summary>
public sealed record ScaffoldResult(string? ProjectFolder, string? Error);

/// <summary>Creates a new project folder: its manifest, its folders and, per template, a first flow.</summary>
public sealed class ProjectScaffold
{
    private readonly IProjectOperations _operations;
    private readonly ProjectManifestSerializer _manifests;

    public ProjectScaffold(IProjectOperations operations, ProjectManifestSerializer manifests)
    {
        _operations = operations;
        _manifests = manifests;
    }

    /// <summary>
    /// Makes <c>&lt;parentDirectory&gt;/&lt;name&gt;</c>. Refuses a name that is not a plain folder
    /// name, a folder that already exists, and a request whose user has not confirmed that the
    /// project's flows may run programs on this computer.
    /// </summary>
    public async Task<ScaffoldResult> ScaffoldAsync(
        string parentDirectory, string name, string description, ProjectTemplate template, bool safetyConfirmed,
        CancellationToken ct = default)
    {
        name = name?.Trim() ?? "";
        if (!safetyConfirmed)
            return new ScaffoldResult(null, "Confirm that this project's flows may run programs on this computer.");
        if (!ProjectOperations.IsPlainName(name))
            return new ScaffoldResult(null, $"'{name}' can't be a folder name.");
        if (string.IsNullOrWhiteSpace(parentDirectory) || !Directory.Exists(parentDirectory))
            return new ScaffoldResult(null, $"The folder '{parentDirectory}' does not exist.");

        var folder = Path.Combine(Path.GetFullPath(parentDirectory), name);
        if (Directory.Exists(folder) || File.Exists(folder))
            return new ScaffoldResult(null, $"{folder} already exists.");
        try
        {
            Directory.CreateDirectory(folder);
            Directory.CreateDirectory(Path.Combine(folder, "SCRIPTS"));
            Directory.CreateDirectory(Path.Combine(folder, "INPUTS"));
            await _manifests.WriteAsync(folder, new ProjectManifest(name, description ?? ""), ct);
            if (template == ProjectTemplate.Starter)
                await _operations.CreateFlowAsync(folder, "main", ct);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FileAccessException)
        {
            return new ScaffoldResult(null, ex.Message);
        }
        return new ScaffoldResult(folder, null);
    }
}
