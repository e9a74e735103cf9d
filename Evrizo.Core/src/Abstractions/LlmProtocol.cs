namespace Evrizo.Core.Abstractions;

/// <summary>The wire protocol a language-model endpoint speaks.</summary>
public enum LlmProtocol
{
    /// <summary>OpenAI chat completions (<c>/v1/chat/completions</c>).</summary>
    OpenAiChat,
    /// <summary>Anthropic messages (<c>/v1/messages</c>).</summary>
    AnthropicMessages,
    /// <summary>Ollama chat (<c>/api/chat</c>).</summary>
    OllamaChat,
}
