/*
 * Reads one file through an injected IFileSystem and emits its contents on the content port,
 * either as UTF-8 text or as base64. ExecuteAsync checks the path and encoding, resolves the path,
 * and rejects directories, missing files and oversized files before it reads the bytes and
 * converts them. The factory builds one node to describe the type and a new node on each Create
 * call, and all of them share the factory's file system.
 */
using Evrizo.Core.Abstractions;
using Evrizo.Nodes.Internal;
using System.Text;

namespace Evrizo.Nodes.Files;

public sealed class FileReadNode : INode
{
    // The reactive block holds the file content in memory, so a cap keeps a
    // stray multi-GB path from killing the process. 10 MiB comfortably covers
    // any source file or JSON fixture a graph realistically reads.
    private const long MaxReadBytes = 10L * 1024 * 1024;

    private IFileSystem _fs;

    public FileReadNode(IFileSystem fileSystem)
    {
        _fs = fileSystem;
        Descriptor = new NodeDescriptor(
            Type: "file.read", DisplayName: "Read File",
            Description: "Reads a file from disk and outputs its content as text (utf-8) or base64 (binary).",
            Category: "File", Icon: "file-read");
        Inputs = new List<PortDescriptor>
        {
            new("path", PortKind.Text, Required: false),
        };
        Outputs = new List<PortDescriptor>
        {
            new("content", PortKind.Text, true, 1, false, 1),
        };
        Parameters = new List<ParameterDescriptor>
        {
            new("path", PortKind.Text, Required: false, Label: "Path",
                Description: "Overridden by the path input port when wired.",
                Editor: ParameterEditor.FilePath),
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
        // A path that is empty or only whitespace fails here, before any file system access.
        var pathInput = input.WiredOrParam("path");
        if (string.IsNullOrWhiteSpace(pathInput))
            return NodeResult.Failure("path is required");

        // A missing encoding parameter defaults to utf-8. Trimming and lower-casing mean " Base64
        // " is accepted as base64, while a value such as "utf8" fails.
        var encoding = (input.Param("encoding") ?? "utf-8").Trim().ToLowerInvariant();
        if (encoding != "utf-8" && encoding != "base64")
            return NodeResult.Failure($"encoding must be 'utf-8' or 'base64', got '{encoding}'");

        var path = ProjectPath.Full(_fs, pathInput);
        // A directory path gets its own failure message, and this check runs before the existence
        // check.
        if (_fs.DirectoryExists(path))
            return NodeResult.Failure($"path is a directory: {path}");
        if (!_fs.FileExists(path))
            return NodeResult.Failure($"file not found: {path}");

        var length = _fs.GetFileLength(path);
        // The size is checked before reading, so an oversized file is never loaded. The comparison
        // is strict, so a file of exactly 10,485,760 bytes is still read.
        if (length > MaxReadBytes)
            return NodeResult.Failure($"file too large: {length} bytes (max {MaxReadBytes})");

        byte[] bytes;
        // Only a FileAccessException becomes a failure result, and the message carries the path
        // taken from the exception.
        try { bytes = await _fs.ReadAllBytesAsync(path, ct).ConfigureAwait(false); }
        catch (FileAccessException e) { return NodeResult.Failure($"could not read file: {e.Path}"); }

        // base64 encodes the raw bytes, so the three bytes 41 42 43 become "QUJD". utf-8 goes
        // through DecodeUtf8.
        string output = encoding == "base64"
            ? Convert.ToBase64String(bytes)
            : DecodeUtf8(bytes);
        return NodeResult.Emit("content", output);
    }

    // Decoding keeps a leading BOM as an explicit U+FEFF — which Windows tools
    // often add by default. Strip it so a round-trip through file.read + file.write
    // doesn't silently mutate the file.
    private static string DecodeUtf8(byte[] bytes)
    {
        var s = Utf8NoBom.GetString(bytes);
        return s.Length > 0 && s[0] == '\uFEFF' ? s[1..] : s;
    }

    private static readonly UTF8Encoding Utf8NoBom = new(false, throwOnInvalidBytes: false);
}

public sealed class FileReadNodeFactory : INodeFactory
{
    public FileReadNodeFactory(IFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
        // Definition is taken from a throwaway node instance, and each Create call returns a fresh
        // node that shares the same file system.
        Definition = NodeDefinition.FromNode(new FileReadNode(_fileSystem));
    }

    public NodeDefinition Definition { get; }
    public INode Create() => new FileReadNode(_fileSystem);

    private readonly IFileSystem _fileSystem;
}
