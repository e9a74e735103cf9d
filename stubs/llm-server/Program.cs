// Stands in for the LLM services that the LLM nodes (SystemLlmClient) and the agent runner
// (AgentFrameworkRunner over the OpenAI and Anthropic chat clients) call, which can't be reached
// here: OpenAI chat completions, Anthropic messages and Ollama chat, each with its JSON-schema
// structured-output form. Listens on 127.0.0.1 on the port given with --port (0 picks a free one)
// and prints "listening on <url>" once it accepts requests.
//
// Every reply is computed from the request: "[<model>] you said: <text>", <text> being the user's
// latest turn, or with a schema a JSON value built from the schema's properties (see Echo). A
// request without a model, or (OpenAI, Anthropic) without an API key, gets the error that API
// gives, in its error shape. Responses are whole; a streamed request is refused.
//
// With tools offered (OpenAI, Anthropic), a turn whose text names one of them gets a call to that
// tool first, its arguments built from the tool's parameter schema; once the result is back, the
// reply is the sentence followed by "[<tool>: <result>]".
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using LlmServer;

if (!TryParsePort(args, out var port))
{
    Console.Error.WriteLine("usage: LlmServer --port <port>   (0 picks a free port)");
    return 2;
}

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
var app = builder.Build();

// The nodes append the path to a base URL with or without "/v1", so both forms are answered.
app.MapPost("/v1/chat/completions", OpenAiChat);
app.MapPost("/chat/completions", OpenAiChat);
app.MapPost("/v1/messages", AnthropicMessages);
app.MapPost("/messages", AnthropicMessages);
app.MapPost("/api/chat", OllamaChat);

await app.StartAsync();
Console.WriteLine($"listening on {app.Urls.First()}");
await app.WaitForShutdownAsync();
return 0;

static async Task<IResult> OpenAiChat(HttpRequest request)
{
    if (string.IsNullOrWhiteSpace(BearerToken(request)))
    {
        return OpenAiError(401, "You didn't provide an API key. You need to provide your API key in an Authorization header using Bearer auth (i.e. Authorization: Bearer YOUR_KEY).");
    }

    if (await ReadBody(request) is not { } body)
    {
        return OpenAiError(400, "We could not parse the JSON body of your request. (HINT: This likely means you aren't using your HTTP library correctly. The OpenAI API expects a JSON payload, but what was sent was not valid JSON.)");
    }

    if (Echo.Str(body["model"]) is not { Length: > 0 } model)
    {
        return OpenAiError(400, "you must provide a model parameter");
    }

    if (body["messages"] is not JsonArray messages)
    {
        return OpenAiError(400, "Missing required parameter: 'messages'.", "messages", "missing_required_parameter");
    }

    if (IsTrue(body["stream"]))
    {
        return OpenAiError(400, "This server answers whole responses only; send \"stream\": false.", "stream");
    }

    var format = body["response_format"];
    var schema = Echo.Str(format?["type"]) == "json_schema" ? format?["json_schema"]?["schema"] : null;
    var tools = (body["tools"] as JsonArray ?? []).Select(t => (Echo.Str(t?["function"]?["name"]) ?? "", t?["function"]?["parameters"]));
    var call = Echo.ToolCall(tools, messages, model);
    var reply = call is null ? Answer(model, messages, schema) : null;
    var promptTokens = Echo.PromptWords(messages);
    var completionTokens = Echo.Words(reply ?? call!.Value.Arguments.ToJsonString());
    var message = new JsonObject
    {
        ["role"] = "assistant",
        ["content"] = reply,
        ["refusal"] = null,
        ["annotations"] = new JsonArray(),
    };
    if (call is { } tool)
    {
        message["tool_calls"] = new JsonArray
        {
            new JsonObject
            {
                ["id"] = "call_" + Guid.NewGuid().ToString("N"),
                ["type"] = "function",
                ["function"] = new JsonObject { ["name"] = tool.Name, ["arguments"] = tool.Arguments.ToJsonString(Echo.Wire) },
            },
        };
    }

    return Json(200, new JsonObject
    {
        ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N"),
        ["object"] = "chat.completion",
        ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        ["model"] = model,
        ["choices"] = new JsonArray
        {
            new JsonObject
            {
                ["index"] = 0,
                ["message"] = message,
                ["logprobs"] = null,
                ["finish_reason"] = call is null ? "stop" : "tool_calls",
            },
        },
        ["usage"] = new JsonObject
        {
            ["prompt_tokens"] = promptTokens,
            ["completion_tokens"] = completionTokens,
            ["total_tokens"] = promptTokens + completionTokens,
        },
        ["system_fingerprint"] = null,
    });
}

static async Task<IResult> AnthropicMessages(HttpRequest request)
{
    // The Messages API takes the key as x-api-key; the Anthropic SDK sends it as a Bearer token.
    var key = request.Headers["x-api-key"].ToString();
    if (string.IsNullOrWhiteSpace(key) && string.IsNullOrWhiteSpace(BearerToken(request)))
    {
        return AnthropicError(401, "authentication_error", "x-api-key header is required");
    }

    if (await ReadBody(request) is not { } body)
    {
        return AnthropicError(400, "invalid_request_error", "There was an error parsing the body of your request as JSON.");
    }

    if (Echo.Str(body["model"]) is not { Length: > 0 } model)
    {
        return AnthropicError(400, "invalid_request_error", "model: Field required");
    }

    if (body["messages"] is not JsonArray messages)
    {
        return AnthropicError(400, "invalid_request_error", "messages: Field required");
    }

    if (IsTrue(body["stream"]))
    {
        return AnthropicError(400, "invalid_request_error", "stream: this server answers whole responses only; send \"stream\": false.");
    }

    // Structured output comes as output_config.format, or as output_format in its beta form.
    var format = body["output_config"]?["format"] ?? body["output_format"];
    var schema = Echo.Str(format?["type"]) == "json_schema" ? format?["schema"] : null;
    var tools = (body["tools"] as JsonArray ?? []).Select(t => (Echo.Str(t?["name"]) ?? "", t?["input_schema"]));
    var call = Echo.ToolCall(tools, messages, model);
    var reply = call is null ? Answer(model, messages, schema) : "";
    JsonNode part = call is { } tool
        ? new JsonObject { ["type"] = "tool_use", ["id"] = "toolu_" + Guid.NewGuid().ToString("N"), ["name"] = tool.Name, ["input"] = tool.Arguments }
        : new JsonObject { ["type"] = "text", ["text"] = reply };
    return Json(200, new JsonObject
    {
        ["id"] = "msg_" + Guid.NewGuid().ToString("N"),
        ["type"] = "message",
        ["role"] = "assistant",
        ["model"] = model,
        ["content"] = new JsonArray { part },
        ["stop_reason"] = call is null ? "end_turn" : "tool_use",
        ["stop_sequence"] = null,
        ["usage"] = new JsonObject
        {
            ["input_tokens"] = Echo.PromptWords(messages, body["system"]),
            ["output_tokens"] = Echo.Words(call is null ? reply : part.ToJsonString()),
            ["cache_creation_input_tokens"] = 0,
            ["cache_read_input_tokens"] = 0,
        },
    });
}

static async Task<IResult> OllamaChat(HttpRequest request)
{
    var clock = Stopwatch.StartNew();
    if (await ReadBody(request) is not { } body)
    {
        return OllamaError(400, "invalid JSON in request body");
    }

    if (Echo.Str(body["model"]) is not { Length: > 0 } model)
    {
        return OllamaError(400, "model is required");
    }

    var messages = body["messages"] as JsonArray ?? [];
    // Ollama streams unless told not to.
    if (!(body["stream"] is JsonValue stream && stream.TryGetValue<bool>(out var streamed) && !streamed))
    {
        return OllamaError(400, "this server answers whole responses only; send \"stream\": false");
    }

    // "format" is either the word "json" or a JSON schema; only the schema shapes the reply.
    var schema = body["format"] as JsonObject;
    var reply = Echo.Reply(model, Echo.LatestUserTurn(messages), schema);
    return Json(200, new JsonObject
    {
        ["model"] = model,
        ["created_at"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
        ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = reply },
        ["done_reason"] = "stop",
        ["done"] = true,
        ["total_duration"] = clock.Elapsed.Ticks * 100,
        ["prompt_eval_count"] = Echo.PromptWords(messages),
        ["eval_count"] = Echo.Words(reply),
    });
}

// The reply to a turn: the sentence with the tool results that came back, or as Echo.Reply has it.
static string Answer(string model, JsonArray messages, JsonNode? schema)
{
    var results = Echo.ToolResults(messages);
    return schema is null && results.Count > 0
        ? Echo.ReplyAfterTools(model, Echo.LatestUserTurn(messages), results)
        : Echo.Reply(model, Echo.LatestUserTurn(messages), schema);
}

static bool TryParsePort(string[] args, out int port)
{
    port = -1;
    for (var i = 0; i < args.Length; i++)
    {
        var value = args[i] == "--port" && i + 1 < args.Length ? args[i + 1]
            : args[i].StartsWith("--port=", StringComparison.Ordinal) ? args[i]["--port=".Length..]
            : null;
        if (value is not null)
        {
            return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out port)
                && port <= IPEndPoint.MaxPort;
        }
    }

    return false;
}

static string? BearerToken(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header["Bearer ".Length..].Trim() : null;
}

static async Task<JsonObject?> ReadBody(HttpRequest request)
{
    try
    {
        return await JsonNode.ParseAsync(request.Body) as JsonObject;
    }
    catch (JsonException)
    {
        return null;
    }
}

static bool IsTrue(JsonNode? node) => node is JsonValue v && v.TryGetValue<bool>(out var b) && b;

static IResult Json(int status, JsonObject body) =>
    Results.Content(body.ToJsonString(Echo.Wire), "application/json", statusCode: status);

static IResult OpenAiError(int status, string message, string? param = null, string? code = null) =>
    Json(status, new JsonObject
    {
        ["error"] = new JsonObject
        {
            ["message"] = message,
            ["type"] = "invalid_request_error",
            ["param"] = param,
            ["code"] = code,
        },
    });

static IResult AnthropicError(int status, string type, string message) =>
    Json(status, new JsonObject
    {
        ["type"] = "error",
        ["error"] = new JsonObject { ["type"] = type, ["message"] = message },
    });

static IResult OllamaError(int status, string message) =>
    Json(status, new JsonObject { ["error"] = message });
