/*
 * Sends a session action from the ADE Coordinator to the running ADE host and prints the host's
 * reply, returning 0 on success and 1 on any reported failure. ExecuteAsync first checks three
 * environment values: the caller must be the coordinator, and a state directory and project path
 * must be set. It then locates the host through the state directory and sends one AdeCommand named
 * after the requested action. WriteReply renders the reply as indented JSON or as plain text,
 * depending on the chosen output format.
 */
using System.Text.Json;
using Evrizo.Cli.Output;
using Evrizo.Infrastructure.Local;
using Evrizo.Shared.Ade;

namespace Evrizo.Cli.Commands;

/// <summary>
/// Lets the ADE Coordinator drive the sessions it manages by sending
/// coordinator session commands to the running ADE host.
/// </summary>
internal sealed class CoordinatorSessionCommandHandler
{
    /// <summary>
    /// Environment lookup used for every check below; the constructor falls back to the process
    /// environment when no lookup is passed in.
    /// </summary>
    private readonly Func<string, string?> getEnv;

    public CoordinatorSessionCommandHandler(Func<string, string?>? env = null)
    {
        getEnv = env ?? Environment.GetEnvironmentVariable;
    }

    public async Task<int> ExecuteAsync(
        SessionActionOptions opts,
        CliIo io,
        CancellationToken ct)
    {
        // The comparison ignores case, so "Coordinator" is accepted; an unset variable yields null
        // and is rejected.
        if (!string.Equals(getEnv("EVRIZO_ADE_SOURCE"), "coordinator", StringComparison.OrdinalIgnoreCase))
        {
            io.Error.WriteLine("evrizo session commands are only available to the ADE Coordinator.");
            return 1;
        }

        var stateDir = getEnv("EVRIZO_ADE_STATE_DIR");
        var project = getEnv("EVRIZO_ADE_PROJECT");
        if (string.IsNullOrWhiteSpace(stateDir) || string.IsNullOrWhiteSpace(project))
        {
            io.Error.WriteLine("ADE host environment is not configured.");
            return 1;
        }

        // A null result here is the only signal that no host is running for this state directory.
        var host = HostInstance.Find(stateDir);
        if (host is null)
        {
            io.Error.WriteLine("ADE host is not running.");
            return 1;
        }

        // The project is sent as a full path with any trailing separator removed, so "proj/" and
        // "proj" name the same project. The action is appended to a fixed prefix, so "list"
        // becomes "coordinator-session-list".
        var command = new AdeCommand(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(project)),
            "coordinator-session-" + opts.Action)
        {
            FromCoordinator = true,
            Session = opts.SessionId,
            Title = opts.Title,
            Text = opts.Prompt,
            Wait = opts.Wait
        };

        try
        {
            using var client = new AdeHostClient(host);
            var reply = await client.CommandAsync(command, ct).ConfigureAwait(false);
            // A non-empty Error string means failure even when the transport call succeeded; an
            // empty string counts as no error.
            if (reply.Error is { Length: > 0 })
            {
                io.Error.WriteLine(reply.Error);
                return 1;
            }

            WriteReply(opts, reply, io);
            return 0;
        }
        catch (Exception e) when (
            e is HttpRequestException or IOException or OperationCanceledException)
        {
            // Only transport, I/O and cancellation errors become exit code 1 here; any other
            // exception propagates to the caller.
            io.Error.WriteLine(e.Message);
            return 1;
        }
    }

    private static void WriteReply(SessionActionOptions opts, CommandReply reply, CliIo io)
    {
        if (opts.Format == OutputFormat.Json)
        {
            // For "list" the payload is the session array, or an empty array when it is absent.
            // For any other action it is the single session, or else a fallback object such as
            // {"id": "abc", "ok": true}.
            object payload = opts.Action switch
            {
                "list" => reply.ManagedSessions ?? Array.Empty<ManagedSessionInfo>(),
                _ => reply.ManagedSession ?? (object)new { id = reply.Id, ok = true }
            };
            io.Out.WriteLine(JsonSerializer.Serialize(
                payload, new JsonSerializerOptions { WriteIndented = true }));
            return;
        }

        if (opts.Action == "list")
        {
            var sessions = reply.ManagedSessions ?? Array.Empty<ManagedSessionInfo>();
            if (sessions.Length == 0)
            {
                io.Out.WriteLine("(no sessions)");
                return;
            }

            foreach (var s in sessions)
            {
                var kind = s.ManagedByCoordinator ? "managed" : "user";
                // State is left-aligned in ten columns, so short states keep the titles lined up.
                io.Out.WriteLine($"{s.Id}  [{kind}]  {s.State,-10}  {s.Title}");
            }

            return;
        }

        var session = reply.ManagedSession;
        if (session is not null)
        {
            io.Out.WriteLine("sessionId: " + session.Id);
            io.Out.WriteLine("title: " + session.Title);
            io.Out.WriteLine("state: " + session.State);
            io.Out.WriteLine("managed: " + (session.ManagedByCoordinator ? "yes" : "no (detached)"));
            if (!string.IsNullOrWhiteSpace(session.Error))
                io.Out.WriteLine("error: " + session.Error);

            if (!string.IsNullOrWhiteSpace(session.LastReply))
            {
                io.Out.WriteLine("lastReply:");
                io.Out.WriteLine(session.LastReply);
            }

            return;
        }

        // Reached only when the reply carries no session; prints the reply id, or "ok" when the id
        // is null.
        io.Out.WriteLine(reply.Id ?? "ok");
    }

}
