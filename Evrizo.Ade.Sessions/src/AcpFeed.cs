using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade.Sessions;

/// <summary>
/// Folds the agent's <c>session/update</c> notifications into feed rows: the user's message, the
/// agent's reply (its chunks merged into one row per message) and tool calls, each call's row
/// replaced as its updates arrive. Other kinds of update leave the feed as it is.
/// </summary>
public sealed class AcpFeed(IFeedWriter writer)
{
    private readonly Dictionary<string, FeedRow> tools = [];
    private FeedRow? reply;

    /// <summary>Writes what the update adds to the feed.</summary>
    /// <param name="now">The time of the update; an update that carries its own timestamp (a
    /// replayed one) keeps it.</param>
    /// <returns>The time of the message row written, or null when no message row was.</returns>
    public DateTimeOffset? Apply(JsonObject update, DateTimeOffset? now = null)
    {
        var time = (DateTimeOffset?)update["timestamp"] ?? now ?? DateTimeOffset.UtcNow;
        var messageId = (string?)update["messageId"];
        switch ((string?)update["sessionUpdate"])
        {
            case "user_message":
                reply = null;
                var (text, images) = Read(update["content"]);
                Append(new FeedRow("user", text) { Key = messageId, Timestamp = time, Images = images });
                return time;
            case "agent_message_chunk":
                var chunk = Read(update["content"]).Text;
                // Chunks join the open reply while they belong to the same message; a new message
                // id, or any other row in between, starts a new one.
                if (reply is { } open && open.Key == messageId)
                    writer.Replace(reply = open with { Text = open.Text + chunk, Timestamp = time });
                else reply = Append(new FeedRow("agent", chunk) { Key = messageId, Timestamp = time });
                return time;
            case "tool_call" when (string?)update["toolCallId"] is { } id:
                reply = null;
                tools[id] = Append(new FeedRow("tool", Command(update) ?? "")
                {
                    Key = id,
                    Status = Status(update) ?? "in_progress",
                    Output = Output(update),
                });
                return null;
            case "tool_call_update" when (string?)update["toolCallId"] is { } id && tools.TryGetValue(id, out var call):
                call = call with
                {
                    Text = Command(update) ?? call.Text,
                    Status = Status(update) ?? call.Status,
                    Output = Output(update) ?? call.Output,
                };
                writer.Replace(tools[id] = call);
                return null;
            default:
                return null;
        }
    }

    /// <summary>The text of a <c>user_message</c> update.</summary>
    public static string? Content(JsonObject update) =>
        update["content"] is null ? null : Read(update["content"]).Text;

    private FeedRow Append(FeedRow row) => row with { Index = writer.Append(row) };

    /// <summary>
    /// Joins the text blocks of a content block or list. An attachment stands in the text as
    /// "[name]"; an image with data is listed with its hash and that marker's offset.
    /// </summary>
    private static (string Text, FeedImage[]? Images) Read(JsonNode? content)
    {
        var blocks = content is JsonArray list ? list.OfType<JsonObject>() : content is JsonObject one ? [one] : [];
        var text = new StringBuilder();
        List<FeedImage>? images = null;
        foreach (var block in blocks)
        {
            if ((string?)block["type"] == "text")
            {
                if (text.Length > 0) text.Append('\n');
                text.Append((string?)block["text"]);
            }
            else if ((string?)block["name"] is { } name)
            {
                if (text.Length > 0) text.Append(' ');
                if ((string?)block["type"] == "image" && (string?)block["data"] is { } data)
                    (images ??= []).Add(new(name, Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(data))), text.Length));
                text.Append('[').Append(name).Append(']');
            }
        }
        return (text.ToString(), images?.ToArray());
    }

    /// <summary>The command a tool runs, or else the call's title.</summary>
    private static string? Command(JsonObject update) =>
        (string?)update["rawInput"]?["command"] ?? (string?)update["title"];

    /// <summary>ACP's "pending" is shown as running; completed and failed stay as they are.</summary>
    private static string? Status(JsonObject update) =>
        (string?)update["status"] is "pending" ? "in_progress" : (string?)update["status"];

    private static string? Output(JsonObject update) =>
        update["content"] is JsonArray content
            ? string.Join("\n", content.OfType<JsonObject>().Select(item => Read(item["content"]).Text))
            : (string?)update["rawOutput"]?["output"];
}
