using Evrizo.Core.Abstractions;
using Evrizo.Core.Serialization;

namespace Evrizo.Cli.IO;

/// <summary>
/// Reads a flow file from disk and deserializes it. File existence is an exit-3 concern checked by the
/// command itself; this throws <see cref="FlowFormatException"/> for content the graph serializer rejects.
/// </summary>
internal sealed class FlowLoader
{
    private readonly INodeDefinitionProvider registry;
    private readonly GraphSerializer serializer;

    public FlowLoader(INodeDefinitionProvider registry, GraphSerializer serializer)
    {
        this.registry = registry;
        this.serializer = serializer;
    }

    /// <summary>
    /// Read failures such as a missing or locked file propagate as I/O exceptions; only rejected
    /// content becomes FlowFormatException.
    /// </summary>
    public FlowDocument Load(string path) => serializer.Deserialize(File.ReadAllText(path), registry);
}
