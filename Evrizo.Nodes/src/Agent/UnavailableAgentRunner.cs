using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Agent;

/// <summary>
/// Fallback <see cref="IAgentRunner"/> for composition roots that do not wire an agent executor.
/// Every run raises a diagnostic exception.
/// </summary>
internal sealed class UnavailableAgentRunner : IAgentRunner
{
    public static readonly UnavailableAgentRunner Instance = new();

    public Task<AgentResult> RunAsync(AgentRequest request, CancellationToken ct)
    {
        // Throws instead of returning a faulted task, so the error surfaces at the call itself.
        throw new AgentException("No agent runner is configured; agent.run requires the runner wired in the composition root.", null, null);
    }
}
