/*
 * Writes incoming content to a file through an injected IFileSystem, or hands it straight back
 * when the path is "-". ExecuteAsync checks every parameter and then the content input, and
 * converts the content to bytes. It then either returns early on the sentinel, or resolves the
 * path, makes sure the parent directory exists (creating it only when allowed) and writes,
 * overwriting or appending. A disk write emits the resolved path, and the factory pairs a
 * descriptive instance with a fresh node per Create call.
 */
using Evrizo.Core.Abstractions;
using Evrizo.Nodes.Internal;
using System.Text;

namespace Evrizo.Nodes.Files;

public sealed class FileWriteNode : INode
{
    // Writing to "-" passes the content through to the result instead of
    // touching disk. Real paths still go to disk unchanged.
    private const string StdoutSentinel = "-";

    private IFileSystem _fs;

    public FileWriteNode(IFileSystem fileSystem)
    {
        _fs = fileSystem;
        Descriptor = new NodeDescriptor(
            Type: "file.write", DisplayName: "Write File",
            Description: "Writes incoming content to a file (overwrite or append; utf-8 or base64). path='-' passes content through to the result instead of touching disk.",
            Category: "File", Icon: "file-write");
        Inputs = new List<PortDescriptor>
        {
            new("content", PortKind.Text, Required: true),
            new("path", PortKind.Text, Required: false),
        };
        Outputs = new List<PortDescriptor>
        {
            new("path", PortKind.Text),
            new("content", PortKind.Text),
        };
        Parameters = new List<ParameterDescriptor>
        {
            new("path", PortKind.Text, Required: true, Label: "Path",
                Description: "Overridden by the path input port when wired.",
                Editor: ParameterEditor.FilePath),
            new("append", PortKind.Text, Required: false, DefaultValue: "false",
                Label: "Append", Editor: ParameterEditor.Bool),
            new("createDirectories", PortKind.Text, Required: false, DefaultValue: "false",
                Label: "Create directories", Editor: ParameterEditor.Bool),
            new("encoding", PortKind.Text, Required: false, DefaultValue: "utf-8",
                Label: "Encoding"),
        };
    }

    public NodeDescriptor Descriptor { get; }
    public IReadOnlyList<PortDescriptor> Inputs { get; }
    public IReadOnlyList<PortDescriptor> Outputs { get; }
    public IReadOnlyList<ParameterDescriptor> Parameters { get; }

    public async Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct)
    {
        // A blank path fails even though the "-" sentinel itself needs no disk access.
        var pathInput = input.WiredOrParam("path");
        if (string.IsNullOrWhiteSpace(pathInput))
            return NodeResult.Failure("path is required");

        var encoding = (input.Param("encoding") ?? "utf-8").Trim().ToLowerInvariant();
        if (encoding != "utf-8" && encoding != "base64")
            return NodeResult.Failure($"encoding must be 'utf-8' or 'base64', got '{encoding}'");

        // bool.TryParse ignores case, so "True" and "TRUE" pass while "1" or "yes" fail. A missing
        // parameter means false, which overwrites.
        var appendStr = (input.Param("append") ?? "false").Trim();
        if (!bool.TryParse(appendStr, out var append))
            return NodeResult.Failure($"append must be 'true' or 'false', got '{appendStr}'");

        // The same parsing rule applies here. A missing value means a missing parent directory is
        // reported, not created.
        var createDirs = (input.Param("createDirectories") ?? "false").Trim();
        if (!bool.TryParse(createDirs, out var mkdir))
            return NodeResult.Failure($"createDirectories must be 'true' or 'false', got '{createDirs}'");

        // All parameter checks run first, so a bad parameter is reported even when content is also
        // missing.
        if (!input.HasInput("content"))
            return NodeResult.Failure("content input is required");

        // A wired content whose payload is null becomes an empty string, which writes zero bytes.
        var contentStr = input.Payload("content")?.ToString() ?? "";

        byte[] bytes;
        if (encoding == "base64")
        {
            // Base64 content is decoded to raw bytes, so "QUJD" becomes 41 42 43. Invalid base64
            // fails here even when the path is "-".
            try { bytes = Convert.FromBase64String(contentStr); }
            catch (FormatException) { return NodeResult.Failure("content is not valid base64"); }
        }
        else
        {
            // Text is encoded without a BOM, matching what file.read strips on decode.
            bytes = Utf8NoBom.GetBytes(contentStr);
        }

        // Because of the Trim, " - " also counts as the sentinel. This branch emits only content
        // and a disk write emits only path, so neither output is set on both branches.
        if (pathInput.Trim() == StdoutSentinel)
            return NodeResult.Success(new Dictionary<string, object>
            {
                // Emit the content string as-is.
                ["content"] = contentStr,
            });

        // Relative paths resolve against the project (in the ADE host) or the current directory,
        // and the resolved form is the path output.
        var path = ProjectPath.Full(_fs, pathInput);

        if (_fs.DirectoryExists(path))
            return NodeResult.Failure($"path is a directory: {path}");

        // When GetDirectoryName gives null or empty, for example for a root path, the parent check
        // is skipped entirely.
        var parent = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(parent) && !_fs.DirectoryExists(parent))
        {
            // Unless createDirectories is true, a missing parent is a failure rather than being
            // created.
            if (!mkdir)
                return NodeResult.Failure($"parent directory does not exist: {parent}");
            try { _fs.CreateDirectory(parent); }
            catch (FileAccessException e) { return NodeResult.Failure($"could not create directory: {e.Path}"); }
        }

        // The append flag goes straight through: true adds the bytes to the end of an existing
        // file, and false replaces its content.
        try { await _fs.WriteAllBytesAsync(path, bytes, append, ct).ConfigureAwait(false); }
        catch (FileAccessException e) { return NodeResult.Failure($"could not write file: {e.Path}"); }

        return NodeResult.Success(new Dictionary<string, object>
        {
            ["path"] = path,
        });
    }

    // UTF-8 without BOM — default for strings coming out of file.read, which
    // strips a leading BOM on decode. Writing without one keeps the round trip
    // byte-stable for files we don't own the format of.
    private static readonly UTF8Encoding Utf8NoBom = new(false, throwOnInvalidBytes: false);
}

public sealed class FileWriteNodeFactory : INodeFactory
{
    public FileWriteNodeFactory(IFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
        // Definition comes from a throwaway node, and each Create call builds a new node on the
        // same file system.
        Definition = NodeDefinition.FromNode(new FileWriteNode(_fileSystem));
    }

    public NodeDefinition Definition { get; }
    public INode Create() => new FileWriteNode(_fileSystem);

    private readonly IFileSystem _fileSystem;
}
