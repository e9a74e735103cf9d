namespace Evrizo.Core.Abstractions;

/// <summary>The provider API an agent run talks to.</summary>
public enum AgentProtocol
{
    /// <summary>An OpenAI-compatible chat endpoint.</summary>
    OpenAi,
    Anthropic,
}
