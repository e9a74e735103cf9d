// Stands in for LocalShellExecutorOptions and ShellMode of Microsoft.Agents.AI.Tools.Shell (the agent
// framework's shell tool), which no registry here serves.

namespace Microsoft.Agents.AI.Tools.Shell;

/// <summary>How the agent's shell tool runs commands.</summary>
public enum ShellMode
{
    /// <summary>A fresh shell per command.</summary>
    Stateless,

    /// <summary>One PowerShell session kept across commands.</summary>
    PersistentPowerShell,
}

public sealed class LocalShellExecutorOptions
{
    public ShellMode Mode { get; init; }

    /// <summary>The directory every command starts in.</summary>
    public string? WorkingDirectory { get; init; }

    /// <summary>Requires a working directory, and starts every command (in persistent mode, the session) there.</summary>
    public bool ConfineWorkingDirectory { get; init; }

    /// <summary>Starts commands with only the basic variables (PATH, HOME, temp and system
    /// locations) instead of the whole inherited environment.</summary>
    public bool CleanEnvironment { get; init; }

    /// <summary>Variables laid over the environment; a null value removes the variable.</summary>
    public IReadOnlyDictionary<string, string?>? Environment { get; init; }

    /// <summary>How long one command may run; null for no limit.</summary>
    public TimeSpan? Timeout { get; init; }

    /// <summary>Bytes kept of each stream, its start and its end; zero or less keeps everything.</summary>
    public int MaxOutputBytes { get; init; }

    public ShellPolicy? Policy { get; init; }

    /// <summary>Commands run on this machine without a sandbox; the caller must say it knows.</summary>
    public bool AcknowledgeUnsafe { get; init; }
}
