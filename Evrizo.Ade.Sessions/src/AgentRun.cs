using Evrizo.Shared.Ade;

namespace Evrizo.Ade.Sessions;

/// <summary>The body evrizo.pi receives for a turn.</summary>
public sealed record AgentRun(
    ProviderAccess Access,
    string Model = "",
    int? Context = null)
{
    /// <summary>
    /// Used as the default of LogLevel and wherever code needs to know that level is unchanged.
    /// </summary>
    internal const string DefaultLogLevel = "Information";
    /// <summary>Selects a model's reasoning intensity for this turn.</summary>
    public string? Effort { get; init; }
    /// <summary>Diagnostic detail for this round: Error, Warning or Information.</summary>
    public string LogLevel { get; init; } = DefaultLogLevel;
    /// <summary>The key typed for this turn, never stored.</summary>
    public string? Key { get; init; }
    /// <summary>Whether Key must replace any stored key.</summary>
    public bool RequiresStoredKey { get; init; }
    /// <summary>The version request using only the provider's model catalog inside pi.</summary>
    public static AgentRun Catalog { get; } = new(new ProviderAccess("ollama"));
    /// <summary>ADE's digest of evrizo.pi, which every saved session records.</summary>
    public long Version { get; init; }
    /// <summary>The source used by inspection rounds not attached to a chat.</summary>
    public string? AdeSource { get; init; }
}
