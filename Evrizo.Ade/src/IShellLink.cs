using Evrizo.Shared.Ade;

namespace Evrizo.Ade;

/// <summary>The shell's connection to its local host: the watch on one workspace root, the
/// commands sent through it, and the events that tell the shell how the host is doing.</summary>
public interface IShellLink
{
    /// <summary>This shell client's identity ("" before the first connection).</summary>
    string ClientId { get; }

    /// <summary>Raised with the desktop program the workspace must be handed over to.</summary>
    event Action<string>? PairedDesktopRequired;

    /// <summary>Raised on the UI thread once a host answers the watch.</summary>
    event Action? Connected;

    /// <summary>Raised on the UI thread with each newer view of the watched root.</summary>
    event Action<ProjectView>? Snapshot;

    /// <summary>Raised on the UI thread with the reason the host went away.</summary>
    event Action<string>? Lost;

    void Watch(string root);

    Task<CommandReply> Send(AdeCommand command, CancellationToken ct = default);

    Task Stop(string project);
}
