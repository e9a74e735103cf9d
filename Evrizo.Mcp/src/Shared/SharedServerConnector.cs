using Evrizo.Core.Abstractions;
using Evrizo.Infrastructure.Local;
using Evrizo.Infrastructure.Process;

namespace Evrizo.Mcp.Shared;

/// <summary>What an invocation wants the shared server to be.</summary>
public sealed record SharedServerTarget(int Port, string ProjectRoot, bool ReadOnly);

/// <summary>
/// Token is set only on success and Error only on failure; Warning may accompany a success.
/// </summary>
public sealed record ConnectResult(string? Token, string? Error, string? Warning = null);

/// <summary>
/// Finds the machine's shared 'evrizo mcp serve' or starts one, so every session on this
/// machine reuses a single server and the git history it parses once. The lock only
/// serializes startup: a fresh server outlives every connector, so leaving a session is
/// not a release, and only an idle timeout or an install does that.
/// </summary>
public sealed class SharedServerConnector(
    IProcessLiveness liveness,
    ISharedServerLauncher launcher,
    ISharedServerStopper stopper,
    string stateDir,
    TimeProvider? time = null,
    TimeSpan? pollInterval = null,
    TimeSpan? relaunchDelay = null)
{
    // A child killed on timeout stays alive but dead, and a child that exits before
    // ever writing its instance file leaves both our lease and the file absent, so a
    // blind wait would burn the whole budget. Relaunch a bounded number of times.
    private const int MaxLaunches = 3;

    /// <summary>
    /// Injected time and intervals let tests drive the polling loop without real waits.
    /// </summary>
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly TimeSpan _poll = pollInterval ?? TimeSpan.FromMilliseconds(100);

    // Between relaunches, rather than burning the startup budget in a hot spawn
    // loop against a port that stays unbindable.
    private readonly TimeSpan _relaunchDelay = relaunchDelay ?? TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Returns the live matching server's token, launching one if none is running, or a
    /// message when the port is serving something else or nothing could be started.
    /// </summary>
    public async Task<ConnectResult> EnsureAsync(SharedServerTarget target, CancellationToken budget)
    {
        // The lock file lives inside this directory, so it must exist before the lock can be
        // taken.
        Directory.CreateDirectory(stateDir);

        // A sibling holding this lock is starting its own server and will see ours by the
        // point it gets in, so waiting for it finds the server rather than spawning a second.
        FileStream lockFile;
        try
        {
            lockFile = await LocalEndpoint.AcquireAsync(
                McpStatePaths.LockFile(stateDir, target.Port), _time, budget);
        }
        catch (OperationCanceledException) when (budget.IsCancellationRequested)
        {
            return Fail($"timed out waiting for another 'evrizo mcp connect' on port {target.Port}");
        }

        // The lock is released when EnsureLockedAsync returns, whether it succeeded, failed or
        // timed out.
        await using (lockFile)
            return await EnsureLockedAsync(target, budget);
    }

    private async Task<ConnectResult> EnsureLockedAsync(
        SharedServerTarget target, CancellationToken budget)
    {
        var instancePath = McpStatePaths.InstanceFile(stateDir, target.Port);
        var leasePath = McpStatePaths.LeaseFile(stateDir, target.Port);
        var log = McpStatePaths.LogFile(stateDir, target.Port);

        var launches = 0;
        // The stop request is sent once per connect; repeated polls only wait for the rival to go.
        var stopRequested = false;
        string? warning = null;
        var waitingFor = "the evrizo MCP server to start";

        try
        {
            while (true)
            {
                var server = McpInstanceFile.TryRead(instancePath);
                // A record whose pid died or was reused, or whose port differs, is ignored and
                // treated as no server.
                if (server is { } itsServer && itsServer.Port == target.Port
                    && liveness.IsAlive(itsServer.Pid, itsServer.StartedAtUnixMs))
                {
                    // A running server always wins. Launching first, or ever failing on a
                    // mismatch, would land a second instance on a port something is running on.
                    if (itsServer.Draining)
                    {
                        // Gone for new sessions but still finishing its own: it cannot take
                        // this connection, so a start would race its socket, and a mismatch
                        // error would be wrong since nothing is serving anything else.
                        waitingFor = $"the previous evrizo MCP server (pid {itsServer.Pid}) to finish stopping";
                    }
                    else if (!SamePath(itsServer.Executable, launcher.Executable))
                    {
                        // Another build's server: answering with its token would connect this
                        // session to the wrong programme. Ask it to step aside, and keep
                        // waiting rather than reporting a mismatch that merely needs the rival to go.
                        waitingFor = $"the evrizo MCP server of another build (pid {itsServer.Pid}) to stop";
                        // The stopper's result is not checked here; the loop keeps polling until
                        // the rival's record disappears or the budget runs out.
                        if (!stopRequested)
                        {
                            stopRequested = true;
                            await stopper.RequestStopAsync(itsServer, budget);
                        }
                    }
                    else
                    {
                        return Matches(itsServer, target)
                            ? new ConnectResult(itsServer.Token, null, warning)
                            : Fail($"port {target.Port} is serving project '{itsServer.ProjectRoot}'{Mode(itsServer.ReadOnly)}, " +
                                   $"not '{target.ProjectRoot}'{Mode(target.ReadOnly)}; pass a different --port");
                    }
                }
                else if (!StartingLease.IsLive(leasePath, liveness, _time))
                {
                    // With MaxLaunches 3, a third launch whose child also dies without publishing
                    // ends the loop with this error instead of a fourth spawn.
                    if (launches == MaxLaunches)
                        return Fail($"the evrizo MCP server exited during startup ({launches} attempts); see {log}");

                    // No delay before the first launch, only between relaunches.
                    if (launches > 0)
                        await Task.Delay(_relaunchDelay, _time, budget);

                    var child = launcher.Launch(target, log);
                    launches++;
                    // The warning is kept and attached to the eventual success, so it reports the
                    // most recent launch's isolation.
                    if (!child.IsolatedFromParentJob)
                        warning = "the evrizo MCP server could not leave this session's job and may stop when the session ends";
                    // The lease marks a start in progress so the next poll waits for this child
                    // rather than launching again.
                    StartingLease.Write(leasePath, child.Id, liveness);
                    waitingFor = "the evrizo MCP server to start";
                }

                // Every branch that does not return falls through to this poll, including the
                // draining and rival-build waits.
                await Task.Delay(_poll, _time, budget);
            }
        }
        catch (OperationCanceledException) when (budget.IsCancellationRequested)
        {
            // waitingFor names whatever was last being awaited, so the timeout message says which
            // state never cleared.
            return Fail($"timed out waiting for {waitingFor}; see {log}");
        }
        catch (ProcessStartException caught)
        {
            return Fail($"could not start the evrizo MCP server: {caught.Message}");
        }
    }

    private static bool Matches(McpInstance server, SharedServerTarget target) =>
        // A server in the wrong mode or over another root is refused rather than
        // silently shared: adopting it would lie about what this session may do.
        server.ReadOnly == target.ReadOnly && SamePath(server.ProjectRoot, target.ProjectRoot);

    /// <summary>
    /// Paths compare after resolving to full form and dropping a trailing separator,
    /// case-insensitively only on Windows.
    /// </summary>
    public static bool SamePath(string a, string b) =>
        string.Equals(Normalize(a), Normalize(b),
            OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal);

    private static string Normalize(string path) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    private static string Mode(bool readOnly) => readOnly ? " (read-only)" : "";

    private static ConnectResult Fail(string error) => new(null, error);
}
