using Evrizo.Core.Abstractions;

namespace Evrizo.Infrastructure.Local;

/// <summary>
/// Marks a server start in progress: the pid of the starting child, its start time and when the
/// lease was written. While the lease is live, other starters wait for that child instead of
/// launching another.
/// </summary>
public static class StartingLease
{
    /// <summary>A start that has not published its endpoint by then is taken as failed, even if
    /// its process still runs.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(30);

    private sealed record Lease(int Pid, long Started, long WrittenUnixMs);

    /// <summary>
    /// Records <paramref name="pid"/> as starting. A child that is already gone leaves no lease,
    /// so the next look launches again at once.
    /// </summary>
    public static void Write(string path, int pid, IProcessLiveness liveness)
    {
        if (SystemProcessLiveness.StartUnixMs(pid) is not { } started || !liveness.IsAlive(pid, started))
        {
            AtomicJsonFile.Delete(path);
            return;
        }

        AtomicJsonFile.Write(path, new Lease(pid, started, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
    }

    /// <summary>True while the lease is younger than <see cref="MaxAge"/> and its process runs.</summary>
    public static bool IsLive(string path, IProcessLiveness liveness, TimeProvider time)
    {
        if (AtomicJsonFile.TryRead<Lease>(path) is not { Pid: > 0 } lease)
        {
            return false;
        }

        var age = time.GetUtcNow() - DateTimeOffset.FromUnixTimeMilliseconds(lease.WrittenUnixMs);
        return age < MaxAge && liveness.IsAlive(lease.Pid, lease.Started);
    }
}
