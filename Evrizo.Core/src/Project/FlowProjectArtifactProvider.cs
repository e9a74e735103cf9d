using System.Text;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Serialization;

namespace Evrizo.Core.Project;

/// <summary>
/// The project's flows: every <c>.knodrflow</c> file below the root, outside hidden folders. A
/// node's "flow" parameter is a reference to an inner flow, relative to the calling flow's folder;
/// a flow that cannot be read is listed with its error.
/// </summary>
public sealed class FlowProjectArtifactProvider : IProjectArtifactProvider
{
    public const string FlowExtension = ".knodrflow";
    private const string FlowParameter = "flow";

    private readonly GraphSerializer _serializer;
    private readonly INodeDefinitionProvider _definitions;
    private readonly IFileSystem _fileSystem;

    public FlowProjectArtifactProvider(GraphSerializer serializer, INodeDefinitionProvider definitions, IFileSystem fileSystem)
    {
        _serializer = serializer;
        _definitions = definitions;
        _fileSystem = fileSystem;
    }

    public string KindId => "flow";
    public string DisplayName => "FLOWS";
    public int Order => 100;
    public bool CanRewriteReferences => true;

    public async Task<ProjectArtifactProviderResult> ScanAsync(string root, CancellationToken ct)
    {
        var artifacts = new List<ProjectArtifact>();
        var references = new List<ProjectReference>();
        // Ordinal sorting gives the same artifact and reference order on every file system.
        foreach (var path in FlowFiles(Path.GetFullPath(root)).Order(StringComparer.Ordinal))
        {
            var name = Path.GetFileNameWithoutExtension(path);
            FlowDocument document;
            try
            {
                document = await ReadAsync(path, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // An unreadable flow is still listed under its file name, marked Available, with
                // the error message as its last field. Cancellation is not caught and ends the
                // scan.
                artifacts.Add(new ProjectArtifact(KindId, name, path, null, ProjectArtifactCapability.Available, ex.Message));
                continue;
            }
            var summary = string.IsNullOrWhiteSpace(document.Metadata.Description) ? null : document.Metadata.Description;
            // The display name is the metadata name, else the file name.
            artifacts.Add(new ProjectArtifact(KindId, document.Metadata.Name ?? name, path, summary, ProjectArtifactCapability.Available, null));
            var folder = Path.GetDirectoryName(path)!;
            // The reference's property is the node id, and the path resolves against the calling
            // flow's folder. Example: "sub/x.knodrflow" in /p/a/main.knodrflow gives
            // /p/a/sub/x.knodrflow.
            foreach (var node in document.Graph.Nodes)
            {
                // A templated value is only known at run time.
                if (node.Parameters.TryGetValue(FlowParameter, out var inner) && !string.IsNullOrWhiteSpace(inner) && !inner.Contains("{{"))
                    references.Add(new ProjectReference(path, Path.GetFullPath(Path.Combine(folder, inner.Trim())), node.Id));
            }
        }
        return new ProjectArtifactProviderResult(artifacts, references);
    }

    /// <summary>
    /// Points each reference's node (<see cref="ProjectReference.Property"/> is its id) at
    /// <paramref name="newTargetPath"/>, relative to the referring flow's folder, and writes the
    /// flow back. Returns the files written.
    /// </summary>
    public async Task<IReadOnlyList<string>> RewriteReferencesAsync(
        IReadOnlyList<ProjectReference> references,
        string newTargetPath,
        CancellationToken ct)
    {
        var written = new List<string>();
        // Grouping reads and writes each referring file once, however many of its nodes change.
        foreach (var file in references.GroupBy(r => r.FromPath))
        {
            var document = await ReadAsync(file.Key, ct);
            // The path is relative to the referring flow's folder, the same base ScanAsync
            // resolves against, so the new value resolves to newTargetPath.
            var relative = Path.GetRelativePath(Path.GetDirectoryName(Path.GetFullPath(file.Key))!, newTargetPath);
            var changed = false;
            // Nodes are matched by id, and every matching node in the file gets the same path.
            foreach (var node in document.Graph.Nodes.Where(n => file.Any(r => r.Property == n.Id)))
            {
                node.SetParameter(FlowParameter, relative);
                changed = true;
            }
            // A file with no matching node is neither written nor reported.
            if (!changed) continue;
            await _fileSystem.WriteAllBytesAsync(file.Key, Encoding.UTF8.GetBytes(_serializer.Serialize(document)), append: false, ct);
            written.Add(file.Key);
        }
        return written;
    }

    private async Task<FlowDocument> ReadAsync(string path, CancellationToken ct)
        => _serializer.Deserialize(Encoding.UTF8.GetString(await _fileSystem.ReadAllBytesAsync(path, ct)), _definitions);

    private IEnumerable<string> FlowFiles(string folder)
    {
        // Files come before subfolders; the order does not matter because ScanAsync sorts.
        foreach (var file in _fileSystem.EnumerateFiles(folder, "*" + FlowExtension))
            yield return file;
        foreach (var sub in _fileSystem.EnumerateDirectories(folder))
        {
            // A folder whose name starts with '.' is skipped together with everything below it.
            if (Path.GetFileName(sub).StartsWith('.')) continue;
            foreach (var file in FlowFiles(sub))
                yield return file;
        }
    }
}
