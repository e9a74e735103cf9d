using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evrizo.Core.Abstractions;

namespace Evrizo.Infrastructure.Llm;

/// <summary>
/// <see cref="ILlmClient"/> that speaks three wire formats: OpenAI chat completions
/// (<c>{base}/chat/completions</c>, Bearer key), Anthropic messages (<c>{base}/messages</c>,
/// <c>x-api-key</c>) and Ollama chat (<c>{base}/api/chat</c>, not streamed). The request's base URL
/// comes without a trailing slash, as the LLM nodes normalise it.
/// </summary>
public sealed class SystemLlmClient : ILlmClient
{
    private const string AnthropicVersion = "2023-06-01";

    /// <summary>Output cap Anthropic requires when the request names none.</summary>
    private const int AnthropicDefaultMaxTokens = 4096;

    /// <summary>Provider error bodies keep this many trailing characters, where the detail sits.</summary>
    private const int ErrorTailChars = 2000;

    /// <summary>
    /// One client serves every call. Its own timeout is off because each call times out through its
    /// linked token. A buffered response is capped at 16 × 1024 × 1024 = 16,777,216 bytes.
    /// </summary>
    private static readonly HttpClient Shared = new()
    {
        Timeout = Timeout.InfiniteTimeSpan,
        MaxResponseContentBufferSize = 16 * 1024 * 1024,
    };

    public async Task<LlmResponse> CompleteAsync(LlmRequest request, CancellationToken ct)
    {
        // A TimeoutMs of zero or less means no timeout: this source never fires.
        using var timeout = request.TimeoutMs > 0
            ? new CancellationTokenSource(request.TimeoutMs)
            : new CancellationTokenSource();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        // Build runs before the try, so a malformed JSON schema throws JsonException here, not
        // LlmException.
        using var message = Build(request);
        try
        {
            using var response = await Shared.SendAsync(message, linked.Token).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(linked.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // Example: a 5,000-character body keeps its last 2,000 characters.
                var tail = body.Length > ErrorTailChars ? body[^ErrorTailChars..] : body;
                var status = ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture);
                throw new LlmException(string.IsNullOrWhiteSpace(tail)
                    ? $"provider returned {status}"
                    : $"provider returned {status}: {tail}");
            }

            // false marks the response as not timed out.
            return new LlmResponse(ParseText(request.Protocol, body), false);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // Only the request timeout turns into a timed-out response with no text. The caller's
            // cancellation still throws, even when both have fired.
            return new LlmResponse(null, true);
        }
        catch (HttpRequestException ex)
        {
            throw new LlmException($"provider request failed: {ex.Message}", ex);
        }
    }

    private static HttpRequestMessage Build(LlmRequest request)
    {
        // The URL is trimmed again so a trailing slash never doubles the separator before the
        // path.
        var baseUrl = request.BaseUrl.TrimEnd('/');
        var messages = new JsonArray();
        var body = new JsonObject { ["model"] = request.Model };
        HttpRequestMessage message;
        switch (request.Protocol)
        {
            case LlmProtocol.AnthropicMessages:
                message = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/messages");
                if (!string.IsNullOrEmpty(request.ApiKey))
                {
                    message.Headers.TryAddWithoutValidation("x-api-key", request.ApiKey);
                }

                message.Headers.TryAddWithoutValidation("anthropic-version", AnthropicVersion);
                // Anthropic always gets max_tokens, 4096 when none is given; the other formats
                // omit it when it is null.
                body["max_tokens"] = request.MaxTokens ?? AnthropicDefaultMaxTokens;
                // Anthropic takes the system prompt beside the messages, not as one of them.
                if (!string.IsNullOrWhiteSpace(request.SystemPrompt))
                {
                    body["system"] = request.SystemPrompt;
                }

                messages.Add(Message("user", request.UserPrompt));
                body["messages"] = messages;
                if (request.Temperature is { } anthropicTemperature)
                {
                    body["temperature"] = anthropicTemperature;
                }

                break;
            case LlmProtocol.OllamaChat:
                message = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/chat");
                AddBearer(message, request.ApiKey);
                AddChatMessages(messages, request);
                body["messages"] = messages;
                // Streaming is off, so the reply arrives as one JSON body for ParseText.
                body["stream"] = false;
                var options = new JsonObject();
                if (request.Temperature is { } ollamaTemperature)
                {
                    options["temperature"] = ollamaTemperature;
                }

                if (request.MaxTokens is { } ollamaMax)
                {
                    options["num_predict"] = ollamaMax;
                }

                // options is sent only when it holds a setting.
                if (options.Count > 0)
                {
                    body["options"] = options;
                }

                // Ollama takes the schema itself as the format.
                if (request.JsonSchema is { } ollamaSchema)
                {
                    body["format"] = JsonNode.Parse(ollamaSchema);
                }

                break;
            // Any protocol other than the two above uses the OpenAI format.
            default:
                message = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/chat/completions");
                AddBearer(message, request.ApiKey);
                AddChatMessages(messages, request);
                body["messages"] = messages;
                if (request.Temperature is { } openAiTemperature)
                {
                    body["temperature"] = openAiTemperature;
                }

                if (request.MaxTokens is { } openAiMax)
                {
                    body["max_tokens"] = openAiMax;
                }

                if (request.JsonSchema is { } openAiSchema)
                {
                    body["response_format"] = new JsonObject
                    {
                        ["type"] = "json_schema",
                        ["json_schema"] = new JsonObject
                        {
                            ["name"] = "result",
                            ["schema"] = JsonNode.Parse(openAiSchema),
                        },
                    };
                }

                break;
        }

        if (request.Headers is { } headers)
        {
            foreach (var (name, value) in headers)
            {
                // Custom headers are added after the protocol ones. A name the request headers
                // reject, such as Content-Type, is dropped because the false result is ignored.
                message.Headers.TryAddWithoutValidation(name, value);
            }
        }

        // UTF8Encoding(false) writes no byte-order mark.
        message.Content = new StringContent(body.ToJsonString(), new UTF8Encoding(false), "application/json");
        return message;
    }

    private static void AddBearer(HttpRequestMessage message, string? apiKey)
    {
        // A null or empty key sends no Authorization header.
        if (!string.IsNullOrEmpty(apiKey))
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        }
    }

    private static void AddChatMessages(JsonArray messages, LlmRequest request)
    {
        // The system message goes first, and only when it is not blank.
        if (!string.IsNullOrWhiteSpace(request.SystemPrompt))
        {
            messages.Add(Message("system", request.SystemPrompt));
        }

        messages.Add(Message("user", request.UserPrompt));
    }

    private static JsonObject Message(string role, string content) =>
        new() { ["role"] = role, ["content"] = content };

    /// <summary>
    /// The completion text: <c>choices[0].message.content</c> (OpenAI), the concatenated text
    /// blocks of <c>content</c> (Anthropic) or <c>message.content</c> (Ollama).
    /// </summary>
    private static string? ParseText(LlmProtocol protocol, string body)
    {
        try
        {
            // A body of JSON null gives a null root and counts as unreadable; malformed JSON
            // throws JsonException.
            var root = JsonNode.Parse(body);
            // For Anthropic, non-text blocks are skipped, and a reply with no text blocks gives an
            // empty string, not null. For Ollama, a missing message is unreadable and a missing
            // content gives null. For OpenAI, a missing or empty choices array is unreadable.
            return protocol switch
            {
                LlmProtocol.AnthropicMessages => root?["content"] is JsonArray blocks
                    ? string.Concat(blocks
                        .Where(b => (string?)b?["type"] == "text")
                        .Select(b => (string?)b?["text"]))
                    : throw Unreadable(),
                LlmProtocol.OllamaChat => (string?)(root?["message"] ?? throw Unreadable())["content"],
                _ => (string?)((root?["choices"] as JsonArray)?.FirstOrDefault()?["message"] ?? throw Unreadable())["content"],
            };
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // InvalidOperationException comes from casting a non-string JSON value to string. The
            // LlmException from Unreadable is not caught here and passes through unchanged.
            throw new LlmException("provider returned an unreadable response", ex);
        }
    }

    private static LlmException Unreadable() => new("provider returned an unreadable response");
}
