/*
 * Rewrites a flow file's node positions with a layered layout and saves it back to the same path.
 * The file is loaded, positions are computed from the graph and from per-node sizes taken from the
 * registry, each node is moved in place, and the modified timestamp is refreshed before
 * serializing. Report prints JSON or text for both success and error outcomes.
 */
using Evrizo.Cli.IO;
using Evrizo.Cli.Output;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Layout;
using Evrizo.Core.Serialization;

namespace Evrizo.Cli.Commands;

/// <summary>Reorganizes a flow file's node positions in place with the layered layout.
/// Writes the re-laid-out document back (node ids, config, ports and connections unchanged); exit 0 on success, 2 on graph/format errors, 3 if the file is missing.</summary>
internal sealed class OrganizeCommandHandler
{
    /// <summary>
    /// The saved file gets its bytes from this encoding, so it starts with no byte order mark.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8NoBom = new(false);
    private readonly FlowLoader _loader;
    private readonly GraphSerializer _serializer;
    private readonly INodeRegistry _registry;
    public OrganizeCommandHandler(FlowLoader loader, GraphSerializer serializer, INodeRegistry registry)
    { _loader = loader; _serializer = serializer; _registry = registry; }

    public int Execute(string filePath, OutputFormat format, CliIo io)
    {
        if (!File.Exists(filePath)) { Report(io, format, false, null, "file not found: " + filePath); return ExitCodes.UnknownFile; }
        FlowDocument doc;
        try { doc = _loader.Load(filePath); }
        catch (FlowFormatException ex) { Report(io, format, false, null, ex.Message); return ExitCodes.Invalid; }

        // Compute returns positions keyed by node id, and MoveNode changes doc.Graph directly.
        foreach (KeyValuePair<string, (double X, double Y)> p in LayeredLayout.Compute(doc.Graph, NodeSizeProvider.For(doc.Graph, _registry)))
            doc.Graph.MoveNode(p.Key, p.Value.X, p.Value.Y);

        // The copy made with with carries the same moved graph. Only Metadata.ModifiedAt changes,
        // and it is set in UTC.
        FlowDocument updated = doc with { Metadata = doc.Metadata with { ModifiedAt = DateTimeOffset.UtcNow } };
        // The source file is overwritten directly, with no separate temporary file.
        File.WriteAllBytes(filePath, Utf8NoBom.GetBytes(_serializer.Serialize(updated)));
        Report(io, format, true, doc.Graph.Nodes.Count, null);
        return ExitCodes.Success;
    }

    private static void Report(CliIo io, OutputFormat format, bool organized, int? nodes, string? error)
    {
        if (format == OutputFormat.Json) { io.Out.Write(CliJson.Serialize(new OrganizeResultDto(organized, nodes, error))); return; }
        if (error is not null) io.Error.WriteLine("error: " + error);
        else io.Out.WriteLine($"organized: {nodes} nodes");
    }
}
