namespace Evrizo.Core.Abstractions;

/// <summary>How a scoped process tree is ended.</summary>
public enum KillStrategy
{
    /// <summary>Ask the processes to exit, wait the grace period, then kill what is left.</summary>
    Graceful,
    /// <summary>Kill at once.</summary>
    Force,
}
