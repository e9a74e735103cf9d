namespace Evrizo.Core.Abstractions;

/// <summary>Whether the agent's shell keeps state between commands.</summary>
public enum AgentShellMode
{
    /// <summary>Each command runs in a fresh shell.</summary>
    Stateless,
    /// <summary>One shell session lives for the whole run.</summary>
    Persistent,
}

/// <summary>The shell tool granted to an agent run.</summary>
public sealed record AgentShellOptions
{
    public AgentShellMode Mode { get; init; }

    /// <summary>Start from an empty environment instead of the host's.</summary>
    public bool CleanEnvironment { get; init; }

    /// <summary>Variables to set; a null value removes one.</summary>
    public IReadOnlyDictionary<string, string?>? Environment { get; init; }

    /// <summary>Per-command limit; 0 means none.</summary>
    public int TimeoutMilliseconds { get; init; }

    public int MaxOutputBytes { get; init; }

    /// <summary>Regular expressions; a command matching any of them is refused.</summary>
    public IReadOnlyList<string> DenyList { get; init; } = [];
}
