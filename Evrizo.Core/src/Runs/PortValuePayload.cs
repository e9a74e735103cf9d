using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evrizo.Core.Serialization;

namespace Evrizo.Core.Runs;

/// <summary>
/// Port values and results as they are kept in a run record: JSON under the
/// <see cref="PayloadJson"/> rules, read back as plain values (string, bool, long or double,
/// string-keyed dictionaries and lists).
/// </summary>
internal static class PortValuePayload
{
    /// <summary>
    /// A value <see cref="PayloadJson"/> does not accept is recorded as its text, so one odd port
    /// value never costs the whole record.
    /// </summary>
    public static JsonNode? Encode(object? value)
    {
        try
        {
            return JsonNode.Parse(PayloadJson.Serialize(value));
        }
        catch (NotSupportedException)
        {
            return JsonValue.Create(Convert.ToString(value, CultureInfo.InvariantCulture));
        }
    }

    public static object? Decode(JsonNode? node) => node switch
    {
        null => null,
        JsonObject obj => obj.ToDictionary(p => p.Key, p => Decode(p.Value), StringComparer.Ordinal),
        JsonArray array => array.Select(Decode).ToList(),
        JsonValue value => value.GetValueKind() switch
        {
            JsonValueKind.String => value.GetValue<string>(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => value.TryGetValue(out long integral) ? integral : value.GetValue<double>(),
            _ => null,
        },
        _ => null,
    };
}
