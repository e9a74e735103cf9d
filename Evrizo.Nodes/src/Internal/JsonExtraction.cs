using System.Text.Json;
using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Internal;

internal static class JsonExtraction
{
    public static string Render(JsonElement e, string mode)
    {
        // Any mode other than "compact" or "pretty", including an empty one, renders raw.
        if (mode.Equals("compact", StringComparison.OrdinalIgnoreCase))
        {
            // Minimal whitespace.
            return JsonSerializer.Serialize(e);
        }
        if (mode.Equals("pretty", StringComparison.OrdinalIgnoreCase))
        {
            return JsonSerializer.Serialize(e, Indented);
        }

        // raw
        return Unwrap(e);
    }

    /// <summary>
    /// Unwraps a single JSON value: a string is returned with its quotes removed
    /// (escape sequences resolved, not just dequoted); null becomes empty; any other value type is
    /// rendered back with its original whitespace.
    /// </summary>
    public static string Unwrap(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString() ?? "",
        JsonValueKind.Null => "",
        _ => e.GetRawText(),
    };

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
}
