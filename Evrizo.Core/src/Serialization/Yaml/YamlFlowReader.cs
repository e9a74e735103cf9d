/*
 * Reads .knodrflow YAML text into a FlowDto. Read checks the UTF-8 byte size, loads the text
 * through StrictYamlParser wrapped around YamlDotNet's Parser into a YamlStream, then walks the
 * root mapping and hands each known key to a helper. Unknown keys in the root, node, connection
 * and ui mappings are skipped, while variables and parameters keep every key. Wrong node shapes
 * raise FlowFormatException, and all scalar text passes through Scalar, which turns plain null
 * forms into null and otherwise returns the text verbatim; only ui coordinates and connection
 * capacity are parsed as numbers, with invariant culture.
 */
using System.Globalization;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace Evrizo.Core.Serialization.Yaml;

/// <summary>
/// Parses .knodrflow YAML into the flow DTO model.
///
/// Scalars are all read as strings — no YAML 1.1 implicit typing, so "on", "off",
/// "2026-09-01" and similar values stay exactly what the author wrote.
/// </summary>
internal static class YamlFlowReader
{
    public static FlowDto? Read(string text)
    {
        // The document is UTF-8; checking the .NET string's UTF-16 length would
        // accept documents well past the byte limit.
        if (System.Text.Encoding.UTF8.GetByteCount(text) > FlowErrors.MaxDocumentBytes)
        {
            throw FlowErrors.DocumentTooLarge();
        }

        YamlStream stream = new();

        try
        {
            // The chain is StringReader, then YamlDotNet's Parser, then StrictYamlParser. The
            // strict checks therefore run on each event as the YamlStream pulls it, and rejected
            // input stops loading at that point.
            stream.Load(new StrictYamlParser(new Parser(new StringReader(text))));
        }
        catch (YamlException ex)
        {
            // YamlDotNet syntax errors are rewrapped here with the original exception kept as the
            // inner exception.
            throw new FlowFormatException("malformed YAML: " + ex.Message, ex);
        }

        // Input that loads no document or an empty root gives null rather than an empty FlowDto.
        if (stream.Documents.Count == 0 || stream.Documents[0].RootNode is null)
        {
            return null;
        }

        if (stream.Documents[0].RootNode is not YamlMappingNode root)
        {
            throw new FlowFormatException("root must be a mapping.");
        }

        // Keys that are missing keep these defaults: null for strings and collections, and
        // default(DateTimeOffset) for both timestamps.
        string? schemaVersion = null, id = null, name = null, description = null;
        DateTimeOffset created = default, modified = default;
        SortedDictionary<string, string?>? variables = null;
        List<NodeDto>? nodes = null;
        List<ConnectionDto>? connections = null;

        foreach (KeyValuePair<YamlNode, YamlNode> entry in root.Children)
        {
            // Key throws for non-scalar keys. A name that matches no case falls through with no
            // error.
            switch (Key(entry.Key))
            {
                case "schemaVersion": schemaVersion = StringValue(entry.Value, "schemaVersion"); break;
                case "id": id = StringValue(entry.Value, "id"); break;
                case "name": name = StringValue(entry.Value, "name"); break;
                case "description": description = StringValue(entry.Value, "description"); break;
                case "createdAt": created = Timestamp(entry.Value, "createdAt"); break;
                case "modifiedAt": modified = Timestamp(entry.Value, "modifiedAt"); break;
                case "variables": variables = Variables(entry.Value); break;
                case "nodes": nodes = Nodes(entry.Value); break;
                case "connections": connections = Connections(entry.Value); break;
            }
        }

        return new FlowDto
        {
            SchemaVersion = schemaVersion, Id = id, Name = name, Description = description,
            CreatedAt = created, ModifiedAt = modified,
            Variables = variables, Nodes = nodes, Connections = connections
        };
    }

    /// <summary>
    /// Each value goes through Scalar, so a nested mapping or sequence as a value throws. A plain
    /// null form becomes a null entry, not a missing key.
    /// </summary>
    private static SortedDictionary<string, string?> Variables(YamlNode node)
    {
        if (node is not YamlMappingNode mapping)
        {
            throw new FlowFormatException("'variables' must be a mapping.");
        }

        // Ordinal: never a culture-sensitive compare.
        SortedDictionary<string, string?> variables = new(StringComparer.Ordinal);

        foreach (KeyValuePair<YamlNode, YamlNode> entry in mapping.Children)
        {
            variables[Key(entry.Key)] = Scalar(entry.Value, "variable value");
        }

        return variables;
    }

    private static List<NodeDto> Nodes(YamlNode node)
    {
        if (node is not YamlSequenceNode seq)
        {
            throw new FlowFormatException("'nodes' must be a sequence.");
        }

        List<NodeDto> nodes = new(seq.Children.Count);

        foreach (YamlNode child in seq.Children)
        {
            if (child is not YamlMappingNode map)
            {
                throw new FlowFormatException("each node must be a mapping.");
            }

            string? nodeId = null, typeId = null;
            SortedDictionary<string, string?>? parameters = null;
            YamlMappingNode? ui = null;

            foreach (KeyValuePair<YamlNode, YamlNode> entry in map.Children)
            {
                switch (Key(entry.Key))
                {
                    case "id":
                        // An explicit null id becomes "" here, and an absent id becomes "" when
                        // the NodeDto is built, so Id is never null.
                        nodeId = StringValue(entry.Value, "id") ?? "";
                        break;

                    case "typeId":
                        typeId = StringValue(entry.Value, "typeId") ?? "";
                        break;

                    case "parameters":
                        parameters = Parameters(entry.Value);
                        break;

                    case "ui":
                        if (entry.Value is not YamlMappingNode uiMap)
                        {
                            throw new FlowFormatException("'ui' must be a mapping.");
                        }

                        // Only the mapping is kept here. Its coordinates are read after the loop,
                        // so the node id is known for error messages even when ui comes before id.
                        ui = uiMap;
                        break;
                }
            }

            // For example, `ui: {x: 12.5}` gives X = 12.5 and Y = 0.0. A node with no ui key gets
            // a null Ui.
            nodes.Add(new NodeDto
            {
                Id = nodeId ?? "", TypeId = typeId ?? "", Parameters = parameters,
                Ui = ui is null ? null : ReadUi(ui, nodeId ?? "")
            });
        }

        return nodes;
    }

    private static SortedDictionary<string, string?> Parameters(YamlNode node)
    {
        if (node is not YamlMappingNode mapping)
        {
            throw new FlowFormatException("'parameters' must be a mapping.");
        }

        SortedDictionary<string, string?> parameters = new(StringComparer.Ordinal);

        foreach (KeyValuePair<YamlNode, YamlNode> entry in mapping.Children)
        {
            parameters[Key(entry.Key)] = Scalar(entry.Value, "parameter value");
        }

        return parameters;
    }

    /// <summary>
    /// An axis that is missing stays 0.0. An axis listed twice keeps the last value the loop reads.
    /// </summary>
    private static UiDto ReadUi(YamlMappingNode ui, string nodeId)
    {
        double x = 0.0, y = 0.0;

        foreach (KeyValuePair<YamlNode, YamlNode> entry in ui.Children)
        {
            switch (Key(entry.Key))
            {
                case "x": x = Coordinate(entry.Value, "x", nodeId); break;
                case "y": y = Coordinate(entry.Value, "y", nodeId); break;
            }
        }

        return new UiDto { X = x, Y = y };
    }

    private static List<ConnectionDto> Connections(YamlNode node)
    {
        if (node is not YamlSequenceNode seq)
        {
            throw new FlowFormatException("'connections' must be a sequence.");
        }

        List<ConnectionDto> connections = new(seq.Children.Count);

        foreach (YamlNode child in seq.Children)
        {
            if (child is not YamlMappingNode map)
            {
                throw new FlowFormatException("each connection must be a mapping.");
            }

            string? connectionId = null, fromNode = null, fromPort = null, toNode = null, toPort = null;
            // Capacity is held as the raw node and parsed once the whole mapping has been read, so
            // an error message can name the connection id even if capacity comes first.
            YamlNode? capacity = null;

            foreach (KeyValuePair<YamlNode, YamlNode> entry in map.Children)
            {
                switch (Key(entry.Key))
                {
                    case "id": connectionId = StringValue(entry.Value, "id") ?? ""; break;
                    case "fromNode": fromNode = StringValue(entry.Value, "fromNode") ?? ""; break;
                    case "fromPort": fromPort = StringValue(entry.Value, "fromPort") ?? ""; break;
                    case "toNode": toNode = StringValue(entry.Value, "toNode") ?? ""; break;
                    case "toPort": toPort = StringValue(entry.Value, "toPort") ?? ""; break;
                    case "capacity": capacity = entry.Value; break;
                }
            }

            connections.Add(new ConnectionDto
            {
                Id = connectionId ?? "", FromNode = fromNode ?? "", FromPort = fromPort ?? "",
                ToNode = toNode ?? "", ToPort = toPort ?? "",
                Capacity = capacity is null ? null : Capacity(capacity, connectionId ?? "")
            });
        }

        return connections;
    }

    /// <summary>
    /// NumberStyles.Float accepts a sign, a decimal point and an exponent such as "1e3", but no
    /// thousands separator. With invariant culture, "1,5" fails.
    /// </summary>
    private static double Coordinate(YamlNode node, string axis, string nodeId)
    {
        if (node is not YamlScalarNode scalar
            || !double.TryParse(scalar.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
        {
            throw new FlowFormatException($"node '{nodeId}': ui.{axis} is not a number.");
        }

        // Invariant-culture TryParse accepts "NaN" and "Infinity", so finiteness needs its own
        // check after parsing succeeds.
        if (!double.IsFinite(value))
        {
            throw FlowErrors.NonFiniteUi(nodeId);
        }

        return value;
    }

    /// <summary>
    /// NumberStyles.Integer allows surrounding whitespace and a leading sign. "-1" and "0" are
    /// returned as they are, while "12.0" or a value outside the int range fails.
    /// </summary>
    private static int Capacity(YamlNode node, string connectionId)
    {
        if (node is not YamlScalarNode scalar
            || !int.TryParse(scalar.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
        {
            throw new FlowFormatException($"connection '{connectionId}': capacity is not an integer.");
        }

        return value;
    }

    private static DateTimeOffset Timestamp(YamlNode node, string key)
    {
        // An explicit null such as `createdAt: ~` gives null text, which is reported as an invalid
        // timestamp rather than taken as a default.
        string? text = StringValue(node, key);

        if (text is null || !TimestampText.TryParse(text, out DateTimeOffset value))
        {
            throw new FlowFormatException($"'{key}' is not a valid timestamp.");
        }

        return value;
    }

    private static string Key(YamlNode node)
    {
        // Keys skip the null mapping in Scalar, so a key written as `null` or `~` is matched as
        // that literal text.
        if (node is not YamlScalarNode scalar || scalar.Value is not { } value)
        {
            throw new FlowFormatException("mapping keys must be scalars.");
        }

        return value;
    }

    /// <summary>
    /// null for the plain empty or null forms; otherwise the raw string.
    /// </summary>
    private static string? StringValue(YamlNode node, string context)
    {
        // The shape is checked here as well as in Scalar, so this error message quotes the context
        // name; Scalar's message does not.
        if (node is not YamlScalarNode scalar)
        {
            throw new FlowFormatException($"'{context}' must be a scalar.");
        }

        return Scalar(scalar, context);
    }

    private static string? Scalar(YamlNode node, string context)
    {
        if (node is not YamlScalarNode scalar)
        {
            throw new FlowFormatException(context + " must be a scalar.");
        }

        // Only the Plain style counts as null, so quoting keeps the literal text. For example,
        // `name: ~` gives null, while `name: "~"` gives "~" and `name: ''` gives "".
        bool isNull = scalar.Style == ScalarStyle.Plain
            && scalar.Value is "" or "~" or "null" or "Null" or "NULL";

        if (isNull)
        {
            return null;
        }

        // No typing of any kind: values stay verbatim text.
        return scalar.Value;
    }
}
