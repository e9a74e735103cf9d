using Avalonia.Threading;
using Evrizo.Infrastructure.Local;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade;

internal sealed partial class ShellLink
{
    /// <summary>One watch of <paramref name="root"/>: connects (starting the host when none
    /// runs), reads the host's event stream and hands its views out through a
    /// <see cref="SnapshotBatch"/>. The end of the stream or a failure reports
    /// <see cref="Lost"/> once; a new <see cref="Watch"/> connects again.</summary>
    private async Task WatchAsync(string root, CancellationToken ct)
    {
        ProviderState? providers = null;
        using var batch = new SnapshotBatch(view =>
        {
            if (!ct.IsCancellationRequested) Snapshot?.Invoke(view);
        });
        string reason;
        try
        {
            using var current = await connector.ConnectAsync(ct);
            var id = Guid.NewGuid().ToString("N");
            var connected = false;
            await foreach (var view in current.EventsAsync(root, id, ct))
            {
                if (!connected)
                {
                    connected = true;
                    // The client is in place before Connected, whose handlers send at once.
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (ct.IsCancellationRequested) return;
                        client = current;
                        ClientId = id;
                        Connected?.Invoke();
                    });
                }

                // Only a line whose providers changed carries them; the others keep the last ones.
                providers = view.Providers ?? providers;
                batch.Post(view with { Providers = providers });
            }

            reason = AdeText.Get("HostStopped");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return;
        }
        catch (Exception error) when (error is IOException or HttpRequestException or System.Net.Sockets.SocketException
                                          or System.Text.Json.JsonException)
        {
            reason = AdeText.Get("HostDisconnectedPrefix") + error.Message;
        }

        Dispatcher.UIThread.Post(() =>
        {
            if (ct.IsCancellationRequested) return;
            client = null;
            Lost?.Invoke(reason);
        });
    }
}
