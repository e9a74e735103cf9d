using System.Text.Json;

namespace Evrizo.Nodes.Internal;

/// <summary>
/// Validates a runtime's captured stdout as one complete JSON document.
/// <see cref="JsonDocument.Parse(string, JsonDocumentOptions)"/> is a strict whole-input parse, so anything
/// printed alongside the flow result fails here instead of being mistaken for the result.
/// </summary>
internal static class JsonProbe
{
    public static bool TryExtract(string text, out string json)
    {
        json = "";

        // Output can arrive with a byte-order mark attached. The BOM decodes to U+FEFF, and string.Trim()
        // does not treat that as whitespace, so a direct Parse would reject otherwise-valid output.
        var cleaned = Strip(text).Trim();
        // Empty or whitespace-only output never counts as JSON.
        if (cleaned.Length == 0) return false;

        try
        {
            using var doc = JsonDocument.Parse(cleaned);
            // The trimmed text, without a BOM, is returned, not the original.
            json = cleaned;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static string Strip(string text) =>
        text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;
}
