using System.Text;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Graph;
using Evrizo.Core.Ids;
using Evrizo.Core.Serialization;

namespace Evrizo.Core.Project;

/// <summary>
/// Creates, renames and deletes a project's flows. A rename rewrites the references other flows
/// hold to the flow; a delete refuses a flow that other flows run unless forced.
/// </summary>
public sealed class ProjectOperations : IProjectOperations
{
    private readonly ProjectScanner _scanner;
    private readonly IReadOnlyList<IProjectArtifactProvider> _providers;
    private readonly GraphSerializer _serializer;
    private readonly INodeDefinitionProvider _definitions;
    private readonly IFileSystem _fileSystem;

    public ProjectOperations(
        ProjectScanner scanner,
        IEnumerable<IProjectArtifactProvider> providers,
        GraphSerializer serializer,
        INodeDefinitionProvider definitions,
        IFileSystem fileSystem)
    {
        _scanner = scanner;
        _providers = providers.ToList();
        _serializer = serializer;
        _definitions = definitions;
        _fileSystem = fileSystem;
    }

    /// <summary>Writes a blank flow <c>&lt;root&gt;/&lt;name&gt;.knodrflow</c> and returns its path; fails when it exists.</summary>
    public async Task<string> CreateFlowAsync(string root, string name, CancellationToken ct)
    {
        // FileName validates the name and adds the extension, so "Main" and "Main.knodrflow" give
        // the same file.
        var path = Path.Combine(Path.GetFullPath(root), FileName(name));
        if (_fileSystem.FileExists(path))
            throw new IOException($"A flow named '{name}' already exists.");
        var now = DateTimeOffset.UtcNow;
        var flow = new FlowDocument(new FlowMetadata("f_" + Ulid.NewId(), name, "", now, now),
            new GraphModel(_definitions), new Dictionary<string, string>(), FlowFormat.Yaml);
        await _fileSystem.WriteNewFileAsync(path, Encoding.UTF8.GetBytes(_serializer.Serialize(flow)), ct);
        return path;
    }

    public async Task<RenameFlowResult> RenameFlowAsync(string root, string flowPath, string newName, CancellationToken ct)
    {
        flowPath = Path.GetFullPath(flowPath);
        // A rename keeps the flow in its folder; only the file name changes.
        var newPath = Path.Combine(Path.GetDirectoryName(flowPath)!, FileName(newName));
        if (_fileSystem.FileExists(newPath)) throw new IOException($"{newPath} already exists.");
        // The flow's own references move with it: their FromPath becomes the new path, because the
        // file is moved before the rewrite reads it.
        var references = (await ReferencesToAsync(root, flowPath, ct))
            .Select(r => r.FromPath == flowPath ? r with { FromPath = newPath } : r)
            .ToList();
        // The move comes before the rewrites. If a rewrite throws, the flow keeps its new name and
        // the callers not yet rewritten keep the old path.
        _fileSystem.MoveFile(flowPath, newPath);
        var rewritten = new List<string>();
        foreach (var provider in _providers.Where(p => p.CanRewriteReferences))
            rewritten.AddRange(await provider.RewriteReferencesAsync(references, newPath, ct));
        // Several providers may write the same file, so each file is listed once.
        return new RenameFlowResult(newPath, rewritten.Distinct().ToList());
    }

    /// <summary>Without <paramref name="force"/>, a flow that other flows run is kept and the call throws.</summary>
    public async Task DeleteFlowAsync(string root, string flowPath, bool force, CancellationToken ct)
    {
        flowPath = Path.GetFullPath(flowPath);
        // The flow itself is excluded from the callers, so a self-reference never blocks deletion;
        // several references from one file count once.
        var callers = (await ReferencesToAsync(root, flowPath, ct))
            .Select(r => r.FromPath).Where(p => p != flowPath).Distinct().ToList();
        if (!force && callers.Count > 0)
            throw new InvalidOperationException(
                $"{Path.GetFileName(flowPath)} is run by {string.Join(", ", callers.Select(Path.GetFileName))}.");
        _fileSystem.DeleteFile(flowPath);
    }

    private async Task<IReadOnlyList<ProjectReference>> ReferencesToAsync(string root, string flowPath, CancellationToken ct)
    {
        var snapshot = await _scanner.ScanAsync(root, ct);
        // Both sides are full paths compared ordinally, so a path that differs only in letter case
        // counts as another flow.
        return snapshot.References.Where(r => Path.GetFullPath(r.ToPath) == flowPath).ToList();
    }

    private static string FileName(string name)
    {
        // The name is trimmed, then the extension is stripped in any letter case: " Main.KNODRFLOW
        // " becomes "Main".
        name = name.Trim();
        if (name.EndsWith(FlowProjectArtifactProvider.FlowExtension, StringComparison.OrdinalIgnoreCase))
            name = name[..^FlowProjectArtifactProvider.FlowExtension.Length];
        // IsPlainName refuses both separators itself, because the platform's invalid-character
        // list does not hold '\\' everywhere.
        if (!IsPlainName(name))
            throw new ArgumentException($"'{name}' can't be a flow file name.", nameof(name));
        return name + FlowProjectArtifactProvider.FlowExtension;
    }

    /// <summary>A name that stands for one entry of its folder: not blank, not a dot entry, no separator.</summary>
    internal static bool IsPlainName(string name)
        => name.Length > 0 && name is not ("." or "..") && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
            && !name.Contains('/') && !name.Contains('\\');
}
