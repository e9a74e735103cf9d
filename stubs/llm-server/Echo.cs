using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LlmServer;

/// <summary>
/// Computes the stand-in's answer from a request: the user's latest text echoed with the model
/// name, or, when the request asks for structured output, a JSON value built from its schema.
/// </summary>
internal static class Echo
{
    /// <summary>Nesting depth past which a schema (e.g. a self-referencing <c>$ref</c>) yields null.</summary>
    private const int MaxDepth = 16;

    /// <summary>Writes quotes and non-ASCII text as the services do, unescaped where JSON allows.</summary>
    public static readonly JsonSerializerOptions Wire = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private static string Sentence(string model, string text) => $"[{model}] you said: {text}";

    /// <summary>
    /// The reply text: the echo sentence, or with a schema its JSON value built from the
    /// schema's properties: strings carry the sentence (or the first <c>enum</c>/the
    /// <c>const</c> value), numbers the word count of the text, booleans whether the text names
    /// the property, arrays one item.
    /// </summary>
    public static string Reply(string model, string text, JsonNode? schema)
    {
        var sentence = Sentence(model, text);
        return schema is JsonObject root
            ? FromSchema(root, root, null, sentence, text, 0)?.ToJsonString(Wire) ?? "null"
            : sentence;
    }

    /// <summary>
    /// The text the user's latest turn opens with: the first user message with text after the
    /// last assistant message that calls no tool (agent harnesses append context messages behind
    /// it), else the last user message with text.
    /// </summary>
    public static string LatestUserTurn(JsonArray messages)
    {
        for (var i = TurnStart(messages); i < messages.Count; i++)
        {
            if (Role(messages[i]) == "user" && ContentText(messages[i]?["content"]) is { Length: > 0 } text)
            {
                return text;
            }
        }

        for (var i = messages.Count - 1; i >= 0; i--)
        {
            if (Role(messages[i]) == "user" && ContentText(messages[i]?["content"]) is { Length: > 0 } text)
            {
                return text;
            }
        }

        return "";
    }

    /// <summary>
    /// The tool the reply calls: when tools are offered and no tool result has come back in the
    /// latest turn, the offered tool the turn's text names (the longest name if several), with
    /// arguments built from its parameter schema as a structured reply is; otherwise null.
    /// </summary>
    public static (string Name, JsonNode Arguments)? ToolCall(
        IEnumerable<(string Name, JsonNode? Schema)> tools, JsonArray messages, string model)
    {
        var text = LatestUserTurn(messages);
        if (ToolResults(messages).Count > 0)
        {
            return null;
        }

        foreach (var (name, schema) in tools.OrderByDescending(t => t.Name.Length))
        {
            if (name.Length > 0 && text.Contains(name, StringComparison.Ordinal))
            {
                var arguments = schema is JsonObject root
                    ? FromSchema(root, root, null, Sentence(model, text), text, 0)
                    : null;
                return (name, arguments ?? new JsonObject());
            }
        }

        return null;
    }

    /// <summary>
    /// The tool results that came back in the latest turn, as "name: result": OpenAI's
    /// <c>tool</c> messages and Anthropic's <c>tool_result</c> parts, named by the call they answer.
    /// </summary>
    public static List<string> ToolResults(JsonArray messages)
    {
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        var results = new List<string>();
        for (var i = TurnStart(messages); i < messages.Count; i++)
        {
            var message = messages[i];
            foreach (var call in (message?["tool_calls"] as JsonArray ?? []).Concat(Parts(message, "tool_use")))
            {
                names[Str(call?["id"]) ?? ""] = Str(call?["function"]?["name"]) ?? Str(call?["name"]) ?? "";
            }

            if (Role(message) == "tool")
            {
                results.Add($"{names.GetValueOrDefault(Str(message?["tool_call_id"]) ?? "")}: {ContentText(message?["content"])}");
            }

            foreach (var part in Parts(message, "tool_result"))
            {
                results.Add($"{names.GetValueOrDefault(Str(part?["tool_use_id"]) ?? "")}: {ContentText(part?["content"])}");
            }
        }

        return results;
    }

    /// <summary>The reply once tool results are back: the sentence, then each result in brackets.</summary>
    public static string ReplyAfterTools(string model, string text, List<string> results) =>
        Sentence(model, text) + string.Concat(results.Select(r => $" [{r}]"));

    /// <summary>Index just past the last assistant message that closes a turn, calling no tool.</summary>
    private static int TurnStart(JsonArray messages)
    {
        for (var i = messages.Count - 1; i >= 0; i--)
        {
            if (Role(messages[i]) == "assistant"
                && messages[i]?["tool_calls"] is not JsonArray { Count: > 0 }
                && !Parts(messages[i], "tool_use").Any())
            {
                return i + 1;
            }
        }

        return 0;
    }

    private static IEnumerable<JsonNode?> Parts(JsonNode? message, string type) =>
        (message?["content"] as JsonArray ?? []).Where(p => Str(p?["type"]) == type);

    /// <summary>
    /// Text of a message's content: a plain string, or the <c>text</c> parts of a content-part
    /// array joined by newlines.
    /// </summary>
    public static string ContentText(JsonNode? content) => content switch
    {
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        JsonArray parts => string.Join("\n", parts
            .Where(p => Str(p?["type"]) == "text")
            .Select(p => Str(p?["text"]))
            .Where(t => !string.IsNullOrEmpty(t))),
        _ => "",
    };

    public static int Words(string text) =>
        text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    /// <summary>Word count of every message's text, plus the separate system prompt if any.</summary>
    public static int PromptWords(JsonArray messages, JsonNode? system = null) =>
        messages.Sum(m => Words(ContentText(m?["content"]))) + Words(ContentText(system));

    public static string? Str(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static string? Role(JsonNode? message) => Str(message?["role"]);

    private static JsonNode? FromSchema(JsonObject schema, JsonObject root, string? name, string sentence, string text, int depth)
    {
        if (depth > MaxDepth)
        {
            return null;
        }

        if (Str(schema["$ref"]) is { } reference)
        {
            return Resolve(root, reference) is JsonObject target
                ? FromSchema(target, root, name, sentence, text, depth + 1)
                : null;
        }

        if (schema.TryGetPropertyValue("const", out var constant))
        {
            return constant?.DeepClone();
        }

        if (schema["enum"] is JsonArray { Count: > 0 } options)
        {
            return options[0]?.DeepClone();
        }

        foreach (var key in new[] { "anyOf", "oneOf", "allOf" })
        {
            if (schema[key] is JsonArray branches
                && branches.OfType<JsonObject>().FirstOrDefault(b => Str(b["type"]) != "null") is { } branch)
            {
                return FromSchema(branch, root, name, sentence, text, depth + 1);
            }
        }

        switch (TypeOf(schema))
        {
            case "object":
                var result = new JsonObject();
                if (schema["properties"] is JsonObject properties)
                {
                    foreach (var (property, propertySchema) in properties)
                    {
                        result[property] = propertySchema is JsonObject sub
                            ? FromSchema(sub, root, property, sentence, text, depth + 1)
                            : sentence;
                    }
                }

                return result;
            case "array":
                var items = new JsonArray();
                items.Add(schema["items"] is JsonObject itemSchema
                    ? FromSchema(itemSchema, root, name, sentence, text, depth + 1)
                    : sentence);
                return items;
            case "integer":
            case "number":
                return Words(text);
            case "boolean":
                return name is null
                    ? text.Length > 0
                    : text.Contains(name, StringComparison.OrdinalIgnoreCase);
            case "null":
                return null;
            default:
                return sentence;
        }
    }

    /// <summary>
    /// The schema's type; in a type list the first that is not "null". Without a type, a schema
    /// with properties is an object and anything else a string.
    /// </summary>
    private static string TypeOf(JsonObject schema) => schema["type"] switch
    {
        JsonArray types => types.Select(Str).FirstOrDefault(t => t is not null && t != "null")
            ?? types.Select(Str).FirstOrDefault() ?? "string",
        JsonNode t when Str(t) is { } single => single,
        _ => schema["properties"] is not null ? "object" : "string",
    };

    /// <summary>A local JSON pointer (<c>#/$defs/Name</c>) resolved against the root schema.</summary>
    private static JsonNode? Resolve(JsonObject root, string reference)
    {
        if (!reference.StartsWith('#'))
        {
            return null;
        }

        JsonNode? node = root;
        foreach (var raw in reference[1..].Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            var segment = Uri.UnescapeDataString(raw).Replace("~1", "/").Replace("~0", "~");
            node = node is JsonObject obj && obj.TryGetPropertyValue(segment, out var next) ? next : null;
            if (node is null)
            {
                return null;
            }
        }

        return node;
    }
}
