using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evrizo.Core.Serialization;

/// <summary>
/// The JSON text of a flow result as hosts print and store it: the value is written under the
/// <see cref="PayloadJson"/> rules, and object properties are put in ordinal order at every
/// depth, so equal results always give the same text.
/// </summary>
public static class CanonicalResultJson
{
    public static string Serialize(object? value, bool indented)
    {
        JsonNode? node = JsonNode.Parse(PayloadJson.Serialize(value));
        // Results are printed and stored for people to read; only what JSON requires is escaped.
        JsonSerializerOptions options = new()
        {
            WriteIndented = indented,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };
        return Sorted(node)?.ToJsonString(options) ?? "null";
    }

    private static JsonNode? Sorted(JsonNode? node) => node switch
    {
        JsonObject obj => new JsonObject(obj
            .OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => KeyValuePair.Create(p.Key, Sorted(p.Value)))),
        JsonArray array => new JsonArray(array.Select(Sorted).ToArray()),
        _ => node?.DeepClone(),
    };
}
