using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Graph;
using Evrizo.Core.Serialization.Yaml;

namespace Evrizo.Core.Serialization;

/// <summary>
/// Reads and writes flow files in both formats. The JSON and YAML forms carry the same document
/// (<see cref="FlowDto"/>), so converting a flow from one to the other and back gives the same
/// <see cref="FlowDocument"/>.
/// </summary>
/// <remarks>
/// The text is read into the DTO by the format's reader, then built into a <see cref="GraphModel"/>
/// against the node definitions: every node type must be known and every connection must join
/// ports that exist. Anything the reader or the graph rejects surfaces as
/// <see cref="FlowFormatException"/>.
/// </remarks>
public sealed class GraphSerializer
{
    /// <summary>
    /// Written into every document and required to match exactly on read.
    /// </summary>
    public const string SchemaVersion = "0.1";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        IndentSize = 2,
        NewLine = "\n",
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        // Flow files are read and diffed by people; only what JSON requires is escaped.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Writes <paramref name="document"/> in its <see cref="FlowDocument.Format"/>.</summary>
    public string Serialize(FlowDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        FlowDto dto = ToDto(document);

        return document.Format switch
        {
            FlowFormat.Yaml => YamlFlowWriter.Write(dto),
            FlowFormat.Json => WriteJson(dto),
            _ => throw new FlowFormatException($"unsupported flow format '{document.Format}'."),
        };
    }

    /// <summary>
    /// Reads a flow in either format; the format is detected from the text and recorded on the
    /// document.
    /// </summary>
    public FlowDocument Deserialize(string text, INodeDefinitionProvider definitions)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(definitions);
        FlowFormat format = FlowFormatDetector.Detect(text);
        FlowDto dto = (format == FlowFormat.Json ? ReadJson(text) : YamlFlowReader.Read(text))
            ?? throw new FlowFormatException("document is empty.");

        if (string.IsNullOrWhiteSpace(dto.SchemaVersion))
        {
            throw new FlowFormatException("missing 'schemaVersion'.");
        }

        if (dto.SchemaVersion != SchemaVersion)
        {
            throw new FlowFormatException(
                $"unsupported schemaVersion '{dto.SchemaVersion}' (this build expects '{SchemaVersion}').");
        }

        if (string.IsNullOrWhiteSpace(dto.Id))
        {
            throw new FlowFormatException("missing flow 'id'.");
        }

        List<NodeDto> nodes = dto.Nodes ?? [];
        FlowMetadata metadata = new(dto.Id, dto.Name, dto.Description ?? "", dto.CreatedAt, dto.ModifiedAt);
        Dictionary<string, string> variables = new(StringComparer.Ordinal);

        foreach ((string name, string? value) in dto.Variables ?? [])
        {
            variables[name] = value ?? "";
        }

        return new FlowDocument(metadata, ToGraph(nodes, dto.Connections ?? [], definitions), variables)
        {
            Format = format,
            UiOmitted = nodes.Count > 0 && nodes.All(n => n.Ui is null),
        };
    }

    private static GraphModel ToGraph(List<NodeDto> nodes, List<ConnectionDto> connections, INodeDefinitionProvider definitions)
    {
        GraphModel graph = new(definitions);
        HashSet<string> ids = new(StringComparer.Ordinal);

        foreach (NodeDto node in nodes)
        {
            if (node.Id.Length == 0)
            {
                throw new FlowFormatException($"a node of type '{node.TypeId}' has no id.");
            }

            if (!ids.Add(node.Id))
            {
                throw new FlowFormatException($"duplicate node id '{node.Id}'.");
            }

            NodeModel model;

            try
            {
                model = graph.AddNode(node.TypeId, node.Ui?.X ?? 0.0, node.Ui?.Y ?? 0.0, node.Id);
            }
            catch (UnknownNodeTypeException ex)
            {
                throw new FlowFormatException($"node '{node.Id}': unknown node type '{node.TypeId}'.", ex);
            }

            foreach ((string name, string? value) in node.Parameters ?? [])
            {
                model.SetParameter(name, value!);
            }

            // Dynamic ports follow the parameters, so they are resolved before any connection is
            // checked against them.
            graph.ReconcileInputs(node.Id);
            graph.ReconcileOutputs(node.Id);
        }

        foreach (ConnectionDto connection in connections)
        {
            if (!graph.TryConnect(
                    connection.FromNode, connection.FromPort, connection.ToNode, connection.ToPort,
                    out _, out string? error, connection.Capacity, connection.Id.Length == 0 ? null : connection.Id))
            {
                throw new FlowFormatException(
                    $"connection '{connection.Id}' ({connection.FromNode}.{connection.FromPort} -> " +
                    $"{connection.ToNode}.{connection.ToPort}): {error}");
            }
        }

        return graph;
    }

    private static FlowDto ToDto(FlowDocument document)
    {
        FlowMetadata metadata = document.Metadata;
        GraphModel graph = document.Graph;

        return new FlowDto
        {
            SchemaVersion = SchemaVersion,
            Id = metadata.Id,
            Name = metadata.Name,
            // An empty description is left out, as a file without one reads back as empty.
            Description = string.IsNullOrEmpty(metadata.Description) ? null : metadata.Description,
            CreatedAt = metadata.CreatedAt,
            ModifiedAt = metadata.ModifiedAt,
            Variables = document.Variables.Count == 0
                ? null
                : new SortedDictionary<string, string?>(
                    document.Variables.ToDictionary(kv => kv.Key, kv => (string?)kv.Value), StringComparer.Ordinal),
            Nodes = graph.Nodes.Select(n => new NodeDto
            {
                Id = n.Id,
                TypeId = n.TypeId,
                Parameters = new SortedDictionary<string, string?>(
                    n.Parameters.ToDictionary(kv => kv.Key, kv => (string?)kv.Value), StringComparer.Ordinal),
                Ui = new UiDto { X = n.X, Y = n.Y },
            }).ToList(),
            Connections = graph.Connections.Select(c => new ConnectionDto
            {
                Id = c.Id,
                FromNode = c.FromNode,
                FromPort = c.FromPort,
                ToNode = c.ToNode,
                ToPort = c.ToPort,
                Capacity = c.CapacityOverride,
            }).ToList(),
        };
    }

    private static FlowDto? ReadJson(string text)
    {
        if (Encoding.UTF8.GetByteCount(text) > FlowErrors.MaxDocumentBytes)
        {
            throw FlowErrors.DocumentTooLarge();
        }

        FlowDto? dto;

        try
        {
            dto = JsonSerializer.Deserialize<FlowDto>(text, JsonOptions);
        }
        catch (JsonException ex)
        {
            throw new FlowFormatException("malformed JSON: " + ex.Message, ex);
        }

        // The YAML reader never yields a null entry or id; JSON null literals are turned away
        // here so both forms reach the graph in the same shape.
        if (dto?.Nodes?.Any(n => n is null || n.Id is null || n.TypeId is null) == true
            || dto?.Connections?.Any(c => c is null || c.Id is null || c.FromNode is null || c.FromPort is null
                || c.ToNode is null || c.ToPort is null) == true)
        {
            throw new FlowFormatException("nodes and connections must be objects with string ids and ports.");
        }

        return dto;
    }

    private static string WriteJson(FlowDto dto)
    {
        // Same rule as the YAML writer: never emit a document the reader would reject.
        foreach (NodeDto node in dto.Nodes ?? [])
        {
            if (node.Ui is { } ui && (!double.IsFinite(ui.X) || !double.IsFinite(ui.Y)))
            {
                throw FlowErrors.NonFiniteUi(node.Id);
            }
        }

        string text = JsonSerializer.Serialize(dto, JsonOptions) + "\n";

        if (Encoding.UTF8.GetByteCount(text) > FlowErrors.MaxDocumentBytes)
        {
            throw FlowErrors.DocumentTooLarge();
        }

        return text;
    }
}
