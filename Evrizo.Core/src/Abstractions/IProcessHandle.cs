namespace Evrizo.Core.Abstractions;

/// <summary>A started process tree.</summary>
public interface IProcessHandle : IDisposable
{
    int Pid { get; }

    void Resume();

    /// <summary>Ends the process and every descendant, waiting up to <paramref name="grace"/> per <paramref name="strategy"/>.</summary>
    Task KillTreeAsync(TimeSpan grace, KillStrategy strategy, CancellationToken ct);
}
