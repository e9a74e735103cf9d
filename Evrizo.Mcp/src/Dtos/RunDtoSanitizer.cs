using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evrizo.Core.Serialization;

namespace Evrizo.Mcp.Dtos;

/// <summary>
/// Cleans what a tool returns: payloads become plain JSON under the <see cref="PayloadJson"/>
/// rules, and every text names project paths relative to the project root.
/// </summary>
public sealed class RunDtoSanitizer(PathResolver resolver)
{
    [return: NotNullIfNotNull(nameof(text))]
    public string? Text(string? text) => text is null ? null : McpErrors.Sanitize(text, resolver);

    /// <summary>
    /// A value <see cref="PayloadJson"/> does not accept is returned as its text, so one odd
    /// payload never costs the whole result.
    /// </summary>
    public object? Value(object? value)
    {
        JsonNode? node;
        try
        {
            node = JsonNode.Parse(PayloadJson.Serialize(value));
        }
        catch (NotSupportedException)
        {
            return Text(Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        return Clean(node);
    }

    private JsonNode? Clean(JsonNode? node) => node switch
    {
        JsonObject obj => new JsonObject(obj.Select(p => KeyValuePair.Create(p.Key, Clean(p.Value)))),
        JsonArray array => new JsonArray(array.Select(Clean).ToArray()),
        JsonValue text when text.GetValueKind() == JsonValueKind.String => JsonValue.Create(Text(text.GetValue<string>())),
        _ => node?.DeepClone(),
    };
}
