using System.Net;
using System.Text.Json.Nodes;
using Evrizo.Core.Abstractions;
using Evrizo.Infrastructure.Llm;
using Xunit;

namespace Evrizo.Tests.Infrastructure;

public class SystemLlmClientTests
{
    /// <summary>Answers each wire format in its own shape, with text computed from the request.</summary>
    private static Task<(int, string)> Provider(HttpListenerRequest request, string body)
    {
        // Text is model|last content|message count|top-level system. OpenAI and Ollama send the
        // system prompt as a message (count 2, no field); Anthropic sends it as "system" (count
        // 1).
        var json = JsonNode.Parse(body)!;
        var messages = json["messages"]!.AsArray();
        var text = $"{json["model"]}|{messages[^1]!["content"]}|{messages.Count}|{json["system"]}";
        // Each path answers only with its own credential form: Bearer header, x-api-key plus
        // max_tokens, or stream false. Anything else gets 401.
        var reply = request.Url!.AbsolutePath switch
        {
            "/v1/chat/completions" when request.Headers["Authorization"] == "Bearer k1" =>
                new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["message"] = new JsonObject { ["content"] = text } }) },
            "/v1/messages" when request.Headers["x-api-key"] == "k1" && json["max_tokens"] is not null =>
                new JsonObject { ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }) },
            "/api/chat" when json["stream"]!.GetValue<bool>() == false =>
                new JsonObject { ["message"] = new JsonObject { ["content"] = text } },
            _ => null,
        };
        return Task.FromResult(reply is null ? (401, "{\"error\":\"bad key\"}") : (200, reply.ToJsonString()));
    }

    [Theory]
    [InlineData(LlmProtocol.OpenAiChat, "v1", "m|hello|2|")]
    [InlineData(LlmProtocol.AnthropicMessages, "v1", "m|hello|1|be brief")]
    [InlineData(LlmProtocol.OllamaChat, "", "m|hello|2|")]
    public async Task SendsEachWireFormatAndReadsItsReply(LlmProtocol protocol, string path, string expected)
    {
        using var server = new LoopbackServer(Provider);
        // TrimEnd drops the trailing slash, so the base is ".../v1", or the bare root for Ollama.
        var request = new LlmRequest(protocol, (server.Url + path).TrimEnd('/'), "m", "be brief", "hello", 0.2, null, null, "k1");

        var response = await new SystemLlmClient().CompleteAsync(request, TestContext.Current.CancellationToken);

        Assert.Equal(expected, response.Text);
    }

    [Fact]
    public async Task AnErrorStatusBecomesAnLlmException()
    {
        using var server = new LoopbackServer(Provider);
        // The key "wrong" fails the Bearer check, so the server answers 401 with its error body.
        var request = new LlmRequest(LlmProtocol.OpenAiChat, server.Url + "v1", "m", null, "hello", null, null, null, "wrong");

        var error = await Assert.ThrowsAsync<LlmException>(() =>
            new SystemLlmClient().CompleteAsync(request, TestContext.Current.CancellationToken));

        // The exception message carries both the status and the provider's body.
        Assert.Contains("401", error.Message);
        Assert.Contains("bad key", error.Message);
    }
}
