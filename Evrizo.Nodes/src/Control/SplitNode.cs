/*
 * Reads one JSON payload and pulls values out of it by JSONPath, with one output port per line of
 * the mappings parameter. ResolveOutputs turns those lines into port descriptors for the graph. At
 * run time, ExecuteAsync re-reads the same lines, resolves each path against the parsed document
 * and converts the match to the port's kind. Both go through Lines and JsonPathPort.TryParse, so a
 * mapping edit changes ports and produced values together, but the two treat bad lines
 * differently.
 */
using System.Text.Json;
using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Control;

/// <summary>Extracts configured JSONPath values from one JSON payload to typed outputs.</summary>
public sealed class SplitNode : INode, IDynamicOutputs
{
    public const string TypeId = "flow.split";

    public NodeDescriptor Descriptor { get; } = new(
        TypeId, "Split", "Extracts configured JSONPath values to individual typed outputs.",
        "Logic", Icon: "split");

    public IReadOnlyList<PortDescriptor> Inputs { get; } =
    [
        new("in", PortKind.Json, Required: true, MaxConnections: 1),
    ];

    public IReadOnlyList<ParameterDescriptor> Parameters { get; } =
    [
        new("rule", PortKind.Text, true, "by-json-array", Editor: ParameterEditor.Hidden),
        new("mappings", PortKind.Text, false, "value:Json = $", Label: "Outputs",
            Description: "Name, JSONPath and type for each output (for example $.user.name).",
            Editor: ParameterEditor.Multiline),
    ];

    private static readonly IReadOnlyDictionary<string, string> Defaults = new Dictionary<string, string>
    {
        ["rule"] = "by-json-array",
        ["mappings"] = "value:Json = $",
    };

    public IReadOnlyList<PortDescriptor> Outputs => ResolveOutputs(Defaults);

    /// <summary>
    /// Lines that do not parse are skipped, and a repeated name keeps only its first port, so a
    /// faulty mappings text still yields every port that can be built.
    /// </summary>
    public IReadOnlyList<PortDescriptor> ResolveOutputs(IReadOnlyDictionary<string, string> parameters)
    {
        var result = new List<PortDescriptor>();
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var line in Lines(parameters.GetValueOrDefault("mappings")))
        {
            if (JsonPathPort.TryParse(line, out var mapping) && names.Add(mapping.Name))
            {
                result.Add(new PortDescriptor(mapping.Name, mapping.Kind, true, MaxConnections: 1));
            }
        }
        return result;
    }

    /// <summary>
    /// Unlike ResolveOutputs, any unparsable line, repeated name, unresolved path or failed
    /// conversion ends the run with a Failure, and no values are emitted at all.
    /// </summary>
    public Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct)
    {
        if (!TryJson(input.Payload("in"), out var document, out var reason))
        {
            return Task.FromResult(NodeResult.Failure(reason));
        }
        // The document is disposed when the loop ends, which is why Json outputs are cloned in
        // ConvertValue instead of being handed out as elements of it.
        using (document)
        {
            var values = new Dictionary<string, object?>(StringComparer.Ordinal);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var lineNo = 0;
            foreach (var line in Lines(input.Parameters.GetValueOrDefault("mappings")))
            {
                lineNo++;
                if (!JsonPathPort.TryParse(line, out var mapping))
                {
                    return Task.FromResult(NodeResult.Failure($"Split: invalid output mapping on line {lineNo}: '{line}'."));
                }
                if (!seen.Add(mapping.Name))
                {
                    return Task.FromResult(NodeResult.Failure($"Split: duplicate output name '{mapping.Name}'."));
                }
                if (!JsonPath.TryResolve(document.RootElement, mapping.Path, out var element, out var pathError))
                {
                    return Task.FromResult(NodeResult.Failure($"Split: JSONPath '{mapping.Path}' for output '{mapping.Name}' {pathError}."));
                }
                if (!ConvertValue(element, mapping.Kind, out var converted, out var error))
                {
                    return Task.FromResult(NodeResult.Failure($"Split: output '{mapping.Name}' {error}."));
                }
                values[mapping.Name] = converted;
            }
            return Task.FromResult(NodeResult.Success(values));
        }
    }

    /// <summary>
    /// A string payload is parsed as JSON text, so the text hello fails while "hello" with its
    /// quotes parses. A JsonElement is re-parsed from its raw text, null becomes a JSON null root,
    /// and other objects are serialized first. On failure, document is left null and the caller
    /// returns before touching it.
    /// </summary>
    private static bool TryJson(object? payload, out JsonDocument document, out string error)
    {
        try
        {
            var raw = payload switch
            {
                string text => text,
                JsonElement element => element.GetRawText(),
                null => "null",
                _ => JsonSerializer.Serialize(payload, payload.GetType()),
            };
            document = JsonDocument.Parse(raw);
            error = "";
            return true;
        }
        catch (JsonException ex)
        {
            document = null!;
            error = "Split: input is not valid JSON: " + ex.Message;
            return false;
        }
    }

    private static bool ConvertValue(JsonElement element, PortKind kind, out object? value, out string error)
    {
        error = "";
        switch (kind)
        {
            case PortKind.Json:
                value = element.Clone();
                return true;
            case PortKind.Text:
                // Strings lose their quotes, JSON null becomes an empty string, and anything else
                // keeps its JSON text, so the number 42 becomes "42" and an object stays
                // serialized.
                value = element.ValueKind switch
                {
                    JsonValueKind.String => element.GetString(),
                    JsonValueKind.Null => "",
                    _ => element.GetRawText(),
                };
                return true;
            case PortKind.I64:
                // Only a JSON number that fits a long passes, so 3.5, 1e30 and the string "5" all
                // fail.
                if (element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out var number))
                {
                    value = number;
                    return true;
                }
                value = null;
                error = "must contain a JSON integer for I64";
                return false;
            // Binary requires a JSON string holding valid base64; any other value kind or
            // malformed text gives the same message.
            case PortKind.Binary:
                if (element.ValueKind != JsonValueKind.String)
                {
                    value = null;
                    error = "must contain a base64 JSON string for Binary";
                    return false;
                }
                try
                {
                    value = Convert.FromBase64String(element.GetString() ?? "");
                    return true;
                }
                catch (FormatException)
                {
                    value = null;
                    error = "must contain a base64 JSON string for Binary";
                    return false;
                }
        }
        // Reached by any kind not handled above, which fails the output with the kind's name.
        value = null;
        error = $"has unsupported type '{kind}'";
        return false;
    }

    /// <summary>
    /// Splitting on both CR and LF with empty entries removed means CRLF endings leave no blank
    /// lines, and lines that are whitespace only are dropped after trimming.
    /// </summary>
    private static IEnumerable<string> Lines(string? value) =>
        (value ?? "").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
        .Select(line => line.Trim())
        .Where(line => line.Length > 0);
}
