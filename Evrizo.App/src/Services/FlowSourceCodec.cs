using Evrizo.Core.Abstractions;
using Evrizo.Core.Graph;
using Evrizo.Core.Layout;
using Evrizo.Core.Serialization;

namespace Evrizo.App.Services;

/// <summary>
/// Moves a flow between its graph and its source text. Given metadata, graph and
/// variables, it produces the document later read back. It delegates to the serializer,
/// the single home of the format.
/// </summary>
public sealed class FlowSourceCodec
{
    private readonly GraphSerializer _serializer;
    private readonly INodeRegistry _registry;
    private readonly INodeDefinitionProvider _definitions;

    public FlowSourceCodec(
        GraphSerializer serializer, INodeRegistry registry, INodeDefinitionProvider definitions)
    {
        _serializer = serializer;
        _registry = registry;
        _definitions = definitions;
    }

    /// <summary>
    /// Project a flow to source text in <paramref name="format"/>. False with the reason when
    /// the serializer cannot produce such text.
    /// </summary>
    public bool TryProject(
        FlowMetadata metadata, GraphModel graph, IReadOnlyDictionary<string, string> variables,
        FlowFormat format, out string? text, out string? error)
    {
        text = null;
        error = null;
        try
        {
            // Format is set on the document so the serializer writes the requested format, not a
            // default one.
            text = _serializer.Serialize(new FlowDocument(metadata, graph, variables) { Format = format });
            return true;
        }
        catch (FlowFormatException ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Read pasted source back into the editor. <paramref name="document"/> carries
    /// the format the text is in, so "what was this saved as" has an answer. When the
    /// text is UI-omitted the graph carries no positions and
    /// <paramref name="laidOut"/> is set so the editor places it with layout.
    /// False with the reason when it will not read in the <i>expected</i> format,
    /// so a YAML graph never appears as JSON.
    /// </summary>
    public bool TryParse(
        string text, FlowFormat expected, out FlowDocument? document, out bool laidOut, out string? error)
    {
        document = null;
        laidOut = false;
        error = null;
        // Detection runs before any parse, so text in the other format is turned away with a
        // convert hint instead of a parse error from the wrong reader.
        var format = FlowFormatDetector.Detect(text);
        if (format != expected)
        {
            error = $"This flow is saved as {Label(expected)}. Paste {Label(expected)}, " +
                    $"or convert the file with `evrizo convert <file> --to {Suffix(format)}`.";
            return false;
        }

        FlowDocument parsed;
        try
        {
            parsed = _serializer.Deserialize(text, _definitions);
        }
        catch (FlowFormatException ex)
        {
            error = ex.Message;
            return false;
        }

        if (parsed.UiOmitted)
        {
            // No positions: place the graph with layout rather than stacking every node
            // at the origin. Surface it so the editor can say layout placed the graph.
            var nodeSize = NodeSizeProvider.For(parsed.Graph, _registry);
            // Positions go through MoveNode one node at a time, so the parsed graph is changed in
            // place before it is handed back.
            foreach ((var id, (double x, double y)) in LayeredLayout.Compute(parsed.Graph, nodeSize))
                parsed.Graph.MoveNode(id, x, y);
            // Set only when layout ran, so the flag stays false for text that carried its own
            // positions.
            laidOut = true;
        }

        document = parsed;
        return true;
    }

    /// <summary>
    /// Any format other than Yaml reads as JSON here.
    /// </summary>
    private static string Label(FlowFormat format) => format == FlowFormat.Yaml ? "YAML" : "JSON";

    private static string Suffix(FlowFormat format) => format == FlowFormat.Yaml ? "yaml" : "json";
}
