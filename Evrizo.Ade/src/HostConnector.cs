using Evrizo.Infrastructure.Local;
using Evrizo.Infrastructure.Process;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade;

/// <summary>Finds the state root's running host or starts the staged bundle's own, so every
/// desktop and command line on the root shares one. Starting happens under <c>connect.lock</c>,
/// with a <c>starting.json</c> lease that keeps the bundle's version from being pruned and other
/// starters waiting, until the host publishes <c>host.json</c>.</summary>
public sealed class HostConnector(AdePaths paths, string bundle)
{
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(100);

    private readonly SystemProcessLiveness liveness = new();

    /// <summary>The host accepting requests right now, or null.</summary>
    public HostInstance? Running => HostInstance.Find(paths.Root);

    /// <summary>The bundle's host program, <c>&lt;bundle&gt;/host/Evrizo.Ade.Host</c>.</summary>
    private string Executable => Path.Combine(bundle, "host", AdePaths.Binary("Evrizo.Ade.Host"));

    /// <summary>A client of the running host, starting one first when none runs. Throws
    /// <see cref="IOException"/> when the host cannot be started or does not come up within
    /// <see cref="StartingLease.MaxAge"/>.</summary>
    public async Task<AdeHostClient> ConnectAsync(CancellationToken ct)
    {
        if (Running is { } running) return new AdeHostClient(running);

        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(StartingLease.MaxAge);
        var lease = Path.Combine(paths.Root, "starting.json");
        var launched = false;
        try
        {
            await using var _ = await LocalEndpoint.AcquireAsync(
                Path.Combine(paths.Root, "connect.lock"), TimeProvider.System, budget.Token);
            while (true)
            {
                if (Running is { } host) return new AdeHostClient(host);
                if (!StartingLease.IsLive(lease, liveness, TimeProvider.System) && !HostLockHeld())
                {
                    // A host this call started that is gone without publishing itself failed to start.
                    if (launched) throw new IOException(AdeText.Get("HostStopped"));
                    var child = DetachedProcessLauncher.Start(Executable, Arguments(), paths.Root);
                    StartingLease.Write(lease, child.Id, liveness);
                    launched = true;
                }

                await Task.Delay(Poll, budget.Token);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new IOException(AdeText.Get("TheServerIsNotResponding"));
        }
        catch (Core.Abstractions.ProcessStartException error)
        {
            throw new IOException(error.Message, error);
        }
    }

    /// <summary>A host that is still setting up or draining holds <c>host.lock</c> without a
    /// usable <c>host.json</c>; it is waited for rather than raced.</summary>
    private bool HostLockHeld()
    {
        try
        {
            using var _ = LocalEndpoint.Own(Path.Combine(paths.Root, "host.lock"));
            return false;
        }
        catch (IOException)
        {
            return true;
        }
    }

    private List<string> Arguments()
    {
        List<string> arguments = ["--state-dir", paths.Root];
        if (paths.Isolated) arguments.Add("--isolated");
        if (paths.Address is { } address) arguments.AddRange(["--address", address]);
        return arguments;
    }
}
