namespace Evrizo.Infrastructure.Local;

/// <summary>
/// The record an ADE host publishes as <c>host.json</c> in its state root: who it is (pid and
/// start time, against pid reuse), where it listens (a Unix socket path or a pipe name) and the
/// bearer token every request must carry.
/// </summary>
public sealed record HostInstance(int Pid, long Started, string Address, string Token)
{
    public const string FileName = "host.json";

    /// <summary>The physical path of the host's executable.</summary>
    public string? Executable { get; init; }

    /// <summary>Written before the endpoint is bound: the host is not accepting requests yet.</summary>
    public bool Starting { get; init; }

    /// <summary>Written when the host is stopping: it takes no new work.</summary>
    public bool Draining { get; init; }

    /// <summary>
    /// The host of <paramref name="stateRoot"/> when one is running and ready for requests; null
    /// when the record is missing, malformed, still starting, draining, or its process is gone.
    /// </summary>
    public static HostInstance? Find(string stateRoot)
    {
        var instance = AtomicJsonFile.TryRead<HostInstance>(Path.Combine(stateRoot, FileName));
        return instance is { Pid: > 0, Address.Length: > 0, Token.Length: > 0, Starting: false, Draining: false }
               && new SystemProcessLiveness().IsAlive(instance.Pid, instance.Started)
            ? instance
            : null;
    }
}
