using Evrizo.Infrastructure.Local;
using Evrizo.Shared.Ade;
using Serilog;
using Serilog.Events;

namespace Evrizo.Ade;

/// <summary>The local transport plus its background watcher: it attaches to the workspace's local
/// host, marks the view disconnected while the host is unavailable, and hands each new snapshot out.
/// One per shell, the per-workspace roots following through the watch method.</summary>
internal sealed partial class ShellLink : IShellLink, IDisposable
{
    private readonly HostConnector connector;

    private readonly string logLevel;

    private CancellationTokenSource? watching;

    private AdeHostClient? client;

    public ShellLink(HostConnector connector, ILogger logger)
    {
        this.connector = connector;
        // The lowest level the logger accepts is passed on with each command. This throws if no
        // level is enabled.
        logLevel = Enum.GetValues<LogEventLevel>().First(level => logger.IsEnabled(level)).ToString();
        ClientId = "";
    }

    /// <summary>This shell client's identity ("" before the first connection).</summary>
    public string ClientId { get; private set; }

    public event Action<string>? PairedDesktopRequired;

    public event Action? Connected;

    public event Action<ProjectView>? Snapshot;

    public event Action<string>? Lost;

    /// <summary>Restarts the watcher for one workspace root.</summary>
    public void Watch(string root)
    {
        // Cancels any earlier watcher first, so at most one WatchAsync loop ever owns the client.
        Pause();
        var source = new CancellationTokenSource();
        watching = source;
        // The token is taken from the local source, so a later Pause or Watch cancels this loop
        // without touching the new one.
        _ = Task.Run(() => WatchAsync(root, source.Token));
    }

    /// <summary>Forwards one command to the shell's local host client.</summary>
    public async Task<CommandReply> Send(AdeCommand command, CancellationToken ct = default)
    {
        AdeHostClient current = client ?? throw new IOException(AdeText.Get("HostNotConnected"));
        // Links to the watcher token, so a Pause or a new Watch aborts any command still in
        // flight. This needs a watcher to exist whenever a client does.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct, watching!.Token);
        return await current.CommandAsync(command with
        {
            LogLevel = logLevel,
        }, lifetime.Token);
    }

    /// <summary>Retires the watcher and the client, then asks the host that was running to stop
    /// the project.</summary>
    public async Task Stop(string project)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        // The live client holds the current host; without a client only the running pointer
        // knows what to stop.
        HostInstance? instance = client?.Instance ?? connector.Running;
        // Pause comes after the instance is read, because Pause drops the client that names it.
        Pause();
        if (instance is not { })
        {
            return;
        }

        using AdeHostClient control = new(instance);
        // A separate client talks to the instance, so stopping does not depend on the dropped
        // watcher. The ten-second timeout bounds a host that does not answer.
        await control.StopAsync(project, false, timeout.Token);
    }

    /// <summary>Cancels the watcher and drops the client.</summary>
    public void Pause()
    {
        watching?.Cancel();
        watching = null;
        client = null;
    }

    public void Dispose() => Pause();
}
