using System.Buffers;
using System.Text;
using System.Text.Json;

namespace Evrizo.Core.Runs;

/// <summary>
/// One log line as one line of JSON (the JSON Lines form run stores keep logs in):
/// <c>{"seq":1,"timestamp":"…","level":"info","nodeId":"n1","message":"…"}</c>, with nodeId left
/// out when the line is about no node.
/// </summary>
public static class LogLineJson
{
    public static string Serialize(LogLine line)
    {
        ArrayBufferWriter<byte> buffer = new();

        using (Utf8JsonWriter writer = new(buffer))
        {
            writer.WriteStartObject();
            writer.WriteNumber("seq", line.Seq);
            writer.WriteString("timestamp", line.Timestamp);
            writer.WriteString("level", line.Level);

            if (line.NodeId is not null)
            {
                writer.WriteString("nodeId", line.NodeId);
            }

            writer.WriteString("message", line.Message);
            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    /// <summary>
    /// The line's log entry, or null for a blank line or one that is not a complete entry, so a
    /// reader can skip a torn last line.
    /// </summary>
    public static LogLine? TryParse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;

            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("seq", out JsonElement seq) || !seq.TryGetInt64(out long number)
                || !root.TryGetProperty("timestamp", out JsonElement timestamp)
                || !timestamp.TryGetDateTimeOffset(out DateTimeOffset at)
                || !root.TryGetProperty("level", out JsonElement level) || level.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("message", out JsonElement message) || message.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            string? nodeId = root.TryGetProperty("nodeId", out JsonElement node) && node.ValueKind == JsonValueKind.String
                ? node.GetString()
                : null;
            return new LogLine(number, at, level.GetString()!, nodeId, message.GetString()!);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
