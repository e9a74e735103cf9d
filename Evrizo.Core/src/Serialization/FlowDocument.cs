using Evrizo.Core.Graph;

namespace Evrizo.Core.Serialization;

/// <summary>
/// A flow as read from or written to a file: its metadata, graph and variables, and the format
/// the text is in.
/// </summary>
public sealed record FlowDocument(FlowMetadata Metadata, GraphModel Graph, IReadOnlyDictionary<string, string> Variables)
{
    public FlowDocument(
        FlowMetadata metadata, GraphModel graph, IReadOnlyDictionary<string, string> variables, FlowFormat format)
        : this(metadata, graph, variables)
    {
        Format = format;
    }

    /// <summary>The format the document was read in, and the one it is written in.</summary>
    public FlowFormat Format { get; init; }

    /// <summary>
    /// True when the text carried nodes but no node had ui coordinates, so the caller may place
    /// the graph with layout.
    /// </summary>
    public bool UiOmitted { get; init; }
}
