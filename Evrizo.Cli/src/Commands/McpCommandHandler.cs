using System.CommandLine;
using Evrizo.Core.Abstractions;
using Evrizo.Infrastructure.Local;
using Evrizo.Mcp;
using Evrizo.Mcp.Shared;

namespace Evrizo.Cli.Commands;

/// <summary>
/// <c>evrizo mcp</c> serves the MCP tools over stdio, or with <c>--http</c> as the project's shared
/// server on 127.0.0.1; <c>evrizo mcp connect</c> finds that shared server, starting it when none
/// runs, and relays the MCP client's stdio to it, so the client never holds the server's token.
/// </summary>
internal static class McpCommandHandler
{
    /// <summary>How long connect waits for a server to start, or for a rival one to step aside.</summary>
    private static readonly TimeSpan ConnectBudget = TimeSpan.FromSeconds(30);

    /// <summary>The <c>mcp</c> command; <paramref name="project"/> is the root's recursive --project.</summary>
    public static Command Command(CliIo io, Option<string?> project, Func<INodeRegistry> registry)
    {
        // Recursive, so `mcp connect` sees --port, --state-dir and --read-only as well.
        var port = new Option<int>("--port")
        {
            Description = $"Loopback port of the shared server (default {McpStatePaths.DefaultPort})",
            DefaultValueFactory = _ => McpStatePaths.DefaultPort,
            Recursive = true,
        };
        var stateDir = new Option<string?>("--state-dir")
        {
            Description = "Folder of the servers' records, logs and recorded runs (default: per user)",
            Recursive = true,
        };
        var readOnly = new Option<bool>("--read-only") { Description = "Offer no tool that runs a node", Recursive = true };
        var http = new Option<bool>("--http") { Description = "Serve Streamable HTTP on 127.0.0.1:--port instead of stdio" };
        var idleTimeout = new Option<TimeSpan?>("--idle-timeout")
        {
            Description = "With --http: stop after this long without a request (e.g. 30m, 2h)",
            CustomParser = CliApplication.ParseDuration,
        };
        var logFile = new Option<string?>("--log-file") { Description = "Write the server's log here instead of stderr" };

        var mcp = new Command("mcp", "Serve the MCP tools run_node and replay_node");
        foreach (Option option in new Option[] { port, stateDir, readOnly, http, idleTimeout, logFile })
        {
            mcp.Options.Add(option);
        }

        mcp.SetAction(async (r, ct) =>
        {
            if (Root(r.GetValue(project), io) is not { } root)
            {
                return ExitCodes.UnknownFile;
            }

            var settings = new McpServerSettings(root, StateDir(r.GetValue(stateDir)),
                r.GetValue(http) ? r.GetValue(port) : null, r.GetValue(readOnly), r.GetValue(idleTimeout),
                r.GetValue(logFile));
            return await McpServerHost.RunAsync(settings, registry(), ct);
        });

        var connect = new Command("connect", "Relay this MCP client to the project's shared server, starting it when none runs");
        connect.SetAction(async (r, ct) => Root(r.GetValue(project), io) is { } root
            ? await ConnectAsync(new SharedServerTarget(r.GetValue(port), root, r.GetValue(readOnly)),
                StateDir(r.GetValue(stateDir)), Console.OpenStandardInput(), Console.OpenStandardOutput(), io, ct)
            : ExitCodes.UnknownFile);
        mcp.Subcommands.Add(connect);
        return mcp;
    }

    /// <summary>Reuses or starts the shared server for <paramref name="target"/>, then relays until either side ends.</summary>
    public static async Task<int> ConnectAsync(
        SharedServerTarget target, string stateDir, Stream input, Stream output, CliIo io, CancellationToken ct)
    {
        var connector = new SharedServerConnector(new SystemProcessLiveness(),
            EvrizoServerLauncher.ForCurrentProcess(stateDir), new HttpSharedServerStopper(), stateDir);
        ConnectResult result;
        // The linked source ends on ct or after ConnectBudget, and it bounds only EnsureAsync. The
        // relay below runs under ct alone, with no time limit.
        using (var budget = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            budget.CancelAfter(ConnectBudget);
            result = await connector.EnsureAsync(target, budget.Token);
        }

        // No token means no server could be reused or started. result.Error says why, and the exit
        // is RuntimeError.
        if (result.Token is not { } token)
        {
            io.Error.WriteLine("evrizo mcp connect: " + result.Error);
            return ExitCodes.RuntimeError;
        }

        if (result.Warning is { } warning)
        {
            io.Error.WriteLine("evrizo mcp connect: " + warning);
        }

        try
        {
            await McpStdioRelay.RunAsync(target.Port, token, input, output, ct);
            return ExitCodes.Success;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            io.Error.WriteLine("evrizo mcp connect: " + ex.Message);
            return ExitCodes.RuntimeError;
        }
    }

    private static string? Root(string? project, CliIo io)
    {
        (string root, string? missing) = CliApplication.NormalizeProjectRoot(project, Directory.GetCurrentDirectory());
        if (missing is null)
        {
            return root;
        }

        io.Error.WriteLine("project directory not found: " + missing);
        return null;
    }

    private static string StateDir(string? given) =>
        given is null ? McpStatePaths.DefaultDirectory() : Path.GetFullPath(given);
}
