using Evrizo.Infrastructure.Local;

namespace Evrizo.Ade;

/// <summary>Keeps one desktop per state root. The owner holds <c>desktop.lock</c>; a later launch
/// leaves its project as a file under <c>forward/</c>, which the owner picks up and raises as
/// <see cref="Forwarded"/>.</summary>
internal sealed class DesktopInstance(string root) : IDesktopInstance, IDisposable
{
    private readonly string forward = Path.Combine(root, "forward");

    private readonly object gate = new();

    private FileStream? owned;

    private FileSystemWatcher? watcher;

    private Action<string?>? forwarded;

    private sealed record Request(string? Project);

    /// <summary>Raised off the UI thread with each forwarded project (null for a launch without
    /// one). Forwards that arrived before the first handler are delivered to it.</summary>
    public event Action<string?>? Forwarded
    {
        add
        {
            lock (gate) forwarded += value;
            Drain();
        }
        remove
        {
            lock (gate) forwarded -= value;
        }
    }

    public bool Claim()
    {
        try
        {
            owned = LocalEndpoint.Own(Path.Combine(root, "desktop.lock"));
        }
        catch (IOException)
        {
            return false;
        }

        Directory.CreateDirectory(forward);
        watcher = new FileSystemWatcher(forward, "*.json") { EnableRaisingEvents = true };
        // A forward is written to a temporary name and renamed into place, so both events count.
        watcher.Created += (_, _) => Drain();
        watcher.Renamed += (_, _) => Drain();
        return true;
    }

    public void Forward(string? project) =>
        AtomicJsonFile.Write(Path.Combine(forward, Guid.NewGuid().ToString("N") + ".json"), new Request(project));

    private void Drain()
    {
        lock (gate)
        {
            if (forwarded is null || watcher is null) return;
            foreach (var file in Directory.EnumerateFiles(forward, "*.json"))
            {
                var request = AtomicJsonFile.TryRead<Request>(file);
                try
                {
                    File.Delete(file);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    continue;
                }

                if (request is not null) forwarded(request.Project);
            }
        }
    }

    public void Dispose()
    {
        watcher?.Dispose();
        watcher = null;
        owned?.Dispose();
        owned = null;
    }
}
