using System;
using System.Collections.Generic;
using System.Globalization;
using Evrizo.Infrastructure.Process;
using Evrizo.Mcp.Shared;

namespace Evrizo.Cli;

/// <summary>
/// The CLI's concrete <see cref="ISharedServerLauncher"/>: spawns a resident
/// daemon by re-invoking the SAME Evrizo build in <c>mcp --http</c> mode. Because
/// the child is this assembly, it serves the identical tool surface an MCP client sees —
/// one implementation, not a second server. The detach mechanics live in
/// <see cref="DetachedProcessLauncher"/> (shared with the desktop, which reuses this same
/// <c>mcp --http</c> daemon rather than serving HTTP itself). This type owns
/// only the CLI-specific argument assembly.
/// </summary>
internal sealed class EvrizoServerLauncher : ISharedServerLauncher
{
    /// <summary>
    /// The daemon's idle auto-shutdown window — "2h", passed to the child as
    /// <c>--idle-timeout</c> so an unused daemon ends itself.
    /// </summary>
    public const string IdleTimeout = "2h";

    /// <summary>
    /// Passed to every child as --state-dir, so all daemons launched by one launcher share one
    /// state folder.
    /// </summary>
    private readonly string _stateDir;

    public EvrizoServerLauncher(string executable, string stateDir)
    {
        _stateDir = stateDir;
        Executable = executable;
    }

    /// <summary>The host path the daemon child runs on.</summary>
    public string Executable { get; }

    /// <summary>A launcher bound to the current process's own host path, so the spawned child is exactly this build.</summary>
    public static EvrizoServerLauncher ForCurrentProcess(string stateDir) =>
        new(
            PhysicalPath.Resolve(
                Environment.ProcessPath ?? throw new InvalidOperationException("cannot determine the evrizo executable path")),
            stateDir);

    /// <summary>Spawns one detached daemon child in HTTP mode (see the type docs).</summary>
    public DetachedProcess Launch(SharedServerTarget target, string logFile)
    {
        // The child is started in mcp --http mode so it serves the same tool surface an MCP client
        // sees; the port is formatted with the invariant culture so the argument is plain digits
        // under any locale.
        var args = new List<string>
        {
            "mcp",
            "--http",
            "--port", target.Port.ToString(CultureInfo.InvariantCulture),
            "--project", target.ProjectRoot,
            "--idle-timeout", IdleTimeout,
            "--log-file", logFile,
            "--state-dir", _stateDir,
        };
        // --read-only is only added when the target asks for it; omitting it leaves the child
        // writable.
        if (target.ReadOnly)
        {
            args.Add("--read-only");
        }

        // The project root doubles as the child's working directory, and the idle timeout makes an
        // unused daemon end itself after two hours.
        return DetachedProcessLauncher.Start(Executable, args, target.ProjectRoot);
    }
}
