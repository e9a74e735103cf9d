using Evrizo.Core.Abstractions;

namespace Evrizo.Core.Execution;

/// <summary>Maps a scope's kill-strategy keyword to <see cref="KillStrategy"/>.</summary>
internal static class KillStrategyParser
{
    /// <summary>"force" kills at once; "graceful", "terminate-only" and anything else ask the
    /// process to end first.</summary>
    public static KillStrategy Parse(string? keyword) =>
        string.Equals(keyword?.Trim(), "force", StringComparison.OrdinalIgnoreCase)
            ? KillStrategy.Force
            : KillStrategy.Graceful;
}
