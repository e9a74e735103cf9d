using System.Text.Json.Nodes;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade.Sessions;

/// <summary>
/// A model provider's agent: lists the models it offers and starts its own account
/// sign-in or sign-out.
/// </summary>
public interface IProviderAgent
{
    /// <summary>
    /// Lists the models the provider offers for the given run.
    /// </summary>
    Task<ModelListing> ListAsync(AgentRun run, CancellationToken ct);

    /// <summary>Starts the provider's own browser sign-in (<c>"login"</c>) or sign-out
    /// (<c>"logout"</c>); true when the provider launched it (a provider that cannot returns false
    /// and the caller says so).</summary>
    Task<bool> AccountAsync(string action, CancellationToken ct);
}
