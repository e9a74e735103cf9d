namespace Evrizo.Core.Abstractions;

/// <summary>Runs one agent task against a language-model provider, with optional tools.</summary>
public interface IAgentRunner
{
    /// <summary>Throws <see cref="AgentException"/> when the provider or a tool cannot be used.</summary>
    Task<AgentResult> RunAsync(AgentRequest request, CancellationToken ct);
}
