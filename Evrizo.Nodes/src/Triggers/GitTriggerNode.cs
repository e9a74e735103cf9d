using System.Buffers;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Triggers;

/// <summary>
/// REACTIVE git trigger ("Git Trigger"): on a configured post-* git event in a
/// watched repository, Evrizo starts a fresh run, emitting git context
/// { event, sha, ref, branch, changedFiles }.
///
/// Mechanism (reaction, not middleware): a hook per event is installed into the
/// repo's hooks dir that signals a loopback HTTP listener; the server validates
/// token + event + sha, reads ref, branch and capped changedFiles from the body,
/// and emits one fresh run per signal. The node binds 127.0.0.1, path "/" only,
/// POST only; the token is required and checked constant-time.
///
/// Trust boundary (same-user assumption): ANY local process running as the same
/// user can read the installed hook (which embeds the token) and forge an event.
/// This is an accepted, explicit property of the design.
/// </summary>
public sealed class GitTriggerNode : ITriggerSource
{
    private readonly ICredentialStore _credentials;
    private readonly IProcessRunner _processRunner;
    private GitTriggerServer? _server;

    public GitTriggerNode(ICredentialStore credentials, IProcessRunner processRunner)
    {
        _credentials = credentials;
        _processRunner = processRunner;
    }

    public NodeDescriptor Descriptor { get; } = new(
        Type: "git.trigger",
        DisplayName: "Git Trigger",
        Description: "Starts a fresh run when a git event happens in a watched repository (post-commit / post-merge / post-checkout) by installing a git hook that signals Evrizo over a loopback HTTP listener. Emits the git context {event, sha, ref, branch, changedFiles}. REACTS to git — it runs AFTER the event and CANNOT block/veto a commit or push (pre-commit/pre-push are not supported). Requires a shared token (credentialRef) sent as X-Evrizo-Token; binds 127.0.0.1 only. Avoid committing from a flow this watches (self-trigger loop).",
        Category: "Triggers",
        Icon: "git-trigger");

    public IReadOnlyList<PortDescriptor> Outputs { get; } =
    [
        new PortDescriptor("context", PortKind.Json),
    ];

    public IReadOnlyList<ParameterDescriptor> Parameters { get; } = new ParameterDescriptor[]
    {
        new(
            "repository",
            PortKind.Text,
            false,
            "",
            "Repository",
            null,
            ParameterEditor.Directory),
        new(
            "events",
            PortKind.Text,
            false,
            "post-commit",
            "Events",
            "Comma list of post-commit/post-merge/post-checkout/all.",
            ParameterEditor.Text),
        new(
            "port",
            PortKind.Text,
            false,
            "0",
            "Port (0 = ephemeral)",
            null,
            ParameterEditor.Number),
        new(
            "credentialRef",
            PortKind.Text,
            false,
            "",
            "Auth token (credentialRef)",
            "Required named secret compared as the X-Evrizo-Token header.",
            ParameterEditor.Credential),
    };

    public async Task RunAsync(ITriggerSink sink, TriggerRunContext ctx, CancellationToken ct)
    {
        var nodeId = ctx.NodeId;
        var parameters = ctx.Parameters;

        // repository must be an existing directory.
        var repo = (parameters.GetValueOrDefault("repository") ?? "").Trim();
        // Blank or whitespace-only input is rejected here, before GetFullPath, which would
        // otherwise resolve it against the process working directory.
        if (repo.Length == 0) throw new InvalidOperationException($"Git Trigger '{nodeId}': repository is required.");
        var repoPath = Path.GetFullPath(repo);
        if (!Directory.Exists(repoPath))
            throw new InvalidOperationException($"Git Trigger '{nodeId}': repository is not a directory: {repoPath}.");

        // events: comma list; only post-*; all = all three.
        var hooks = ParseEvents(nodeId, parameters.GetValueOrDefault("events"));

        // port: 0..65535 (0 = ephemeral).
        var portRaw = (parameters.GetValueOrDefault("port") ?? "0").Trim();
        if (!int.TryParse(portRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var port)
            || port is < 0 or > 65535)
            throw new InvalidOperationException($"Git Trigger '{nodeId}': invalid port '{portRaw}' (0–65535).");

        // credentialRef is REQUIRED — loopback still authenticates the request.
        var credentialRef = (parameters.GetValueOrDefault("credentialRef") ?? "").Trim();
        if (credentialRef.Length == 0)
            throw new InvalidOperationException(
                $"Git Trigger '{nodeId}': credentialRef is required (loopback still authenticates).");
        // The token is embedded in every installed hook and hashed by the server, so both sides
        // always share one value.
        var token = _credentials.Resolve(credentialRef);
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException(
                $"Git Trigger '{nodeId}': resolved auth token is blank — refusing to run.");

        var installer = new GitHookInstaller(_processRunner);
        var hooksDir = await installer.ResolveHooksDirAsync(repoPath, ct).ConfigureAwait(false);

        // A fresh install id per run lets Uninstall remove only the hooks this run placed, even
        // when the same node id runs again.
        var installId = Guid.NewGuid().ToString();

        // Port 0 = OS-chosen ephemeral. To know the number to embed in hooks we
        // bind a throwaway listener (which reveals it), close it, then bind the
        // real one on the SAME port so the prefix and hooks always match. (The
        // narrow close/rebind race is acceptable; an explicit port never enters here.)
        if (port == 0) port = FreeLoopbackPort();

        // The hooks target this exact port, so the listener and hooks must be built from the same
        // port value after the ephemeral lookup.
        var prefix = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/";
        var server = new GitTriggerServer(prefix, token, sink);
        // Kept so DisposeAsync can abort the listener and unblock AcceptLoopAsync if the host
        // disposes before cancelling.
        _server = server;
        var installed = new List<string>();
        try
        {
            // The server starts before any hook is installed, so a hook that fires right away
            // finds a listener instead of a refused connection.
            server.Start();
            foreach (var ev in hooks)
            {
                installer.Install(hooksDir, ev, port, token, nodeId, installId);
                // Only hooks whose Install returned are recorded, so a failure part way through
                // uninstalls exactly those placed and no others.
                installed.Add(ev);
            }

            await server.AcceptLoopAsync(ct).ConfigureAwait(false);   // until cancelled
        }
        finally
        {
            try
            {
                foreach (var ev in installed)
                {
                    // Each uninstall is isolated so one failure does not leave the remaining hooks
                    // in place; the outer finally still disposes the server.
                    try { installer.Uninstall(hooksDir, ev, nodeId, installId); } catch { /* best effort */ }
                }
            }
            finally { server.Dispose(); }
        }
    }

    public ValueTask DisposeAsync()
    {
        _server?.Dispose();
        _server = null;
        return ValueTask.CompletedTask;
    }

    private static int FreeLoopbackPort()
    {
        // Binding port 0 makes the OS pick a free port; it is read from LocalEndpoint and released
        // at once so the HttpListener can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static List<string> ParseEvents(string nodeId, string? raw)
    {
        var text = (raw ?? "").Trim();
        if (text.Length == 0)
            throw new InvalidOperationException(
                $"Git Trigger '{nodeId}': events is required (post-commit/post-merge/post-checkout/all).");
        var chosen = new List<string>();
        // Empty entries and whitespace are dropped, so "post-commit, ,post-merge" yields two
        // events; matching ignores case.
        foreach (var token in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var lower = token.ToLowerInvariant();
            switch (lower)
            {
                case "post-commit":
                case "post-merge":
                case "post-checkout":
                    // Duplicates collapse, and "all" merged with an explicit name adds each hook
                    // once; list order follows first mention.
                    if (!chosen.Contains(lower)) chosen.Add(lower);
                    break;
                case "all":
                    foreach (var e in GitHookInstaller.Events)
                        if (!chosen.Contains(e)) chosen.Add(e);
                    break;
                default:
                    throw new InvalidOperationException(
                        $"Git Trigger '{nodeId}': invalid event '{token}' (post-commit/post-merge/post-checkout/all).");
            }
        }

        // Reached when the input is only commas, e.g. ",,", which passes the blank check but
        // yields no entries.
        if (chosen.Count == 0)
            throw new InvalidOperationException(
                $"Git Trigger '{nodeId}': events is required (post-commit/post-merge/post-checkout/all).");
        return chosen;
    }
}

/// <summary>
/// Factory for the REACTIVE git trigger ("Git Trigger"); it passes the credential store + process runner through.
/// </summary>
public sealed class GitTriggerSourceFactory : ITriggerSourceFactory
{
    private readonly ICredentialStore _credentials;
    private readonly IProcessRunner _processRunner;

    /// <summary>Design-time definition, built once from a GitTriggerNode instance.</summary>
    public NodeDefinition Definition { get; }

    public GitTriggerSourceFactory(ICredentialStore credentials, IProcessRunner processRunner)
    {
        _credentials = credentials;
        _processRunner = processRunner;
        Definition = NodeDefinition.FromSource(new GitTriggerNode(_credentials, _processRunner));
    }

    public ITriggerSource Create() => new GitTriggerNode(_credentials, _processRunner);
}

/// <summary>
/// Hardened loopback receiver for <see cref="GitTriggerNode"/>: 127.0.0.1 prefix,
/// POST / only, X-Evrizo-Token checked constant-time (SHA-256 both sides),
/// X-Evrizo-Event against the fixed trio, X-Evrizo-Sha the hex shape, body
/// null-separated and capped at 4 MiB with a read deadline, concurrency cap 16.
/// Close() aborts the listener.
/// </summary>
internal sealed partial class GitTriggerServer : IDisposable
{
    private const int MaxConcurrentRequests = 16;
    private const int MaxBodyBytes = 4 * 1024 * 1024;
    private const int MaxFiles = 500;

    // Deadline for buffering a POST body, counted from the moment the body read
    // starts, so a slow caller cannot hold a slot forever.
    private static readonly TimeSpan BodyReadDeadline = TimeSpan.FromSeconds(30);

    // Lowercase hex of up to 64 chars; \z (not $) so a trailing newline does not match.
    [GeneratedRegex(@"\A[0-9a-f]{0,64}\z")]
    private static partial Regex ShaShape();

    private static readonly HashSet<string> ValidEvents = new(StringComparer.Ordinal)
    {
        "post-commit",
        "post-merge",
        "post-checkout",
    };

    private readonly string _prefix;
    private readonly ITriggerSink _sink;
    /// <summary>
    /// Stores only the SHA-256 of the token; both sides hash to 32 bytes, so FixedTimeEquals never
    /// sees a length difference that would reveal the token length.
    /// </summary>
    private readonly byte[]? _expectedTokenHash;

    /// <summary>
    /// Taken in AcceptLoopAsync before HandleAsync starts and released by its continuation, so at
    /// most 16 requests are handled at once.
    /// </summary>
    private readonly SemaphoreSlim _slots = new(MaxConcurrentRequests);
    private readonly HttpListener _listener = new();
    /// <summary>
    /// 0 = open, 1 = closed; exchanged atomically so Close runs its body once even when
    /// cancellation and Dispose race.
    /// </summary>
    private int _closed;

    public GitTriggerServer(string prefix, string? token, ITriggerSink sink)
    {
        _prefix = prefix;
        _sink = sink;
        _expectedTokenHash = token is null ? null : SHA256.HashData(Encoding.UTF8.GetBytes(token));
    }

    public void Start()
    {
        _listener.Prefixes.Add(_prefix);
        // Bound slowloris-style connections on Windows (timeouts are no-ops
        // elsewhere); the concurrency semaphore separately caps open requests.
        if (OperatingSystem.IsWindows())
        {
            var tm = _listener.TimeoutManager;
            tm.HeaderWait     = TimeSpan.FromSeconds(15);
            tm.IdleConnection = TimeSpan.FromSeconds(15);
            tm.EntityBody     = TimeSpan.FromSeconds(15);
            tm.RequestQueue   = TimeSpan.FromSeconds(10);
        }

        try { _listener.Start(); }
        catch (HttpListenerException ex)
        {
            throw new InvalidOperationException(
                "git.trigger: could not bind '" + _prefix + "' (port in use?): " + ex.Message, ex);
        }
    }

    public async Task AcceptLoopAsync(CancellationToken ct)
    {
        // Cancellation closes the listener, which is the only way to wake a pending
        // GetContextAsync.
        await using var reg = ct.Register(Close);
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            // After Close, GetContextAsync throws HttpListenerException or
            // ObjectDisposedException; each ends the loop rather than faulting the run.
            try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch when (ct.IsCancellationRequested) { break; }
            catch (HttpListenerException) { break; }
            catch (ObjectDisposedException) { break; }

            // Bounded concurrency: wait for a slot; cancelled while waiting →
            // abort the accepted connection and stop.
            try { await _slots.WaitAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                // The accepted connection holds no slot, so it is aborted without a Release; a
                // failing Abort still leaves the loop.
                try { ctx.Response.Abort(); break; } catch { break; }
            }

            // The request runs detached; its slot is released when it completes.
            _ = HandleAsync(ctx, ct).ContinueWith(t => _slots.Release(), TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Handles a request whose concurrency slot is already acquired: validate,
    /// read the body, emit, respond — any fault becomes a best-effort status
    /// instead of dropping the client connection without a response.
    /// </summary>
    private async Task HandleAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        try
        {
            var req = ctx.Request;

            // never run handling post-cancel.
            if (ct.IsCancellationRequested)
            {
                SetStatus(ctx, 503);
                return;
            }

            // Auth is checked before path and method, so an unauthenticated caller always gets 401
            // and learns nothing about the routes.
            if (!Authorized(req))
            {
                SetStatus(ctx, 401);
                return;
            }
            if ((req.Url?.AbsolutePath ?? "/") != "/")
            {
                SetStatus(ctx, 404);
                return;
            }
            if (!req.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase))
            {
                ctx.Response.AddHeader("Allow", "POST");
                SetStatus(ctx, 405);
                return;
            }

            // Header validation BEFORE any body read — invalid requests are 400 with no record.
            var ev = req.Headers["X-Evrizo-Event"] ?? "";
            var sha = req.Headers["X-Evrizo-Sha"] ?? "";
            // Empty sha matches the shape ({0,64}), so an event with no commit id is accepted;
            // uppercase hex is rejected.
            if (!ValidEvents.Contains(ev) || !ShaShape().IsMatch(sha))
            {
                SetStatus(ctx, 400);
                return;
            }

            var (body, overflow) = await ReadCappedBodyAsync(req, ct).ConfigureAwait(false);

            // Cancel while the body read was in flight → NO emit.
            if (ct.IsCancellationRequested)
            {
                SetStatus(ctx, 503);
                return;
            }

            if (!TryBuildMessage(ev, sha, body, overflow, out var message))
            {
                SetStatus(ctx, 400);
                return;
            }

            // Emit happens only after the cancel recheck, so no run starts once shutdown has
            // begun.
            _sink.Emit(message);
            SetStatus(ctx, 202);
        }
        catch (OperationCanceledException)
        {
            TrySetStatus(ctx, 503); // read-deadline expiry (or shutdown) → best-effort 503
        }
        catch
        {
            TrySetStatus(ctx, 500);
        }
        finally
        {
            // Always closing the response frees the connection whatever status, or none, was set.
            try { ctx.Response.Close(); } catch { }
        }
    }

    private bool Authorized(HttpListenerRequest req)
    {
        // _expectedTokenHash is non-null in practice: the node requires credentialRef.
        if (_expectedTokenHash is null) return true;
        var presented = req.Headers["X-Evrizo-Token"];
        // Null and empty both fail, so a missing header is 401 and never reaches the hash
        // comparison.
        if (string.IsNullOrEmpty(presented)) return false;   // absent → 401
        var presentedHash = SHA256.HashData(Encoding.UTF8.GetBytes(presented));
        return CryptographicOperations.FixedTimeEquals(presentedHash, _expectedTokenHash);
    }

    private static async Task<(byte[] Body, bool Overflow)> ReadCappedBodyAsync(HttpListenerRequest req, CancellationToken ct)
    {
        // Deadline clock starts HERE so queue/slot wait time is excluded.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The deadline covers the whole body read, not each chunk, so a caller trickling bytes
        // still times out after 30 s.
        deadline.CancelAfter(BodyReadDeadline);

        using var ms = new MemoryStream();
        var rented = ArrayPool<byte>.Shared.Rent(8 * 1024);
        bool overflow = false;
        try
        {
            int n;
            while ((n = await req.InputStream.ReadAsync(rented.AsMemory(0, rented.Length), deadline.Token).ConfigureAwait(false)) > 0)
            {
                // Keeps exactly MaxBodyBytes: with 4,194,000 stored and n = 8192, only 304 bytes
                // are written and the read stops.
                if (ms.Length + n > MaxBodyBytes)
                {
                    ms.Write(rented, 0, (int)(MaxBodyBytes - ms.Length));
                    overflow = true;
                    break;
                }
                ms.Write(rented, 0, n);
            }
        }
        finally { ArrayPool<byte>.Shared.Return(rented); }
        // A body exactly at the cap reads to EOF without overflow; only bytes beyond the cap set
        // the flag.
        return (ms.ToArray(), overflow);
    }

    // Body: ref \0 branch \0 followed by null-terminated changed files.
    private static bool TryBuildMessage(string ev, string sha, byte[] body, bool overflow, out Message message)
    {
        message = null!;

        // Split on NUL; an unterminated trailing segment is only tolerated when
        // the body hit the cap (it is then dropped and the result marked truncated).
        var segments = new List<string>();
        int segStart = 0;
        for (int p = 0; p < body.Length; p++)
        {
            if (body[p] == 0)
            {
                // Segments are decoded one at a time, so a NUL is never split and each file name
                // stays whole.
                segments.Add(Encoding.UTF8.GetString(body, segStart, p - segStart));
                segStart = p + 1;
            }
        }
        bool trailing = segStart < body.Length;
        // An unterminated tail without overflow is malformed and rejected; with overflow it is a
        // cut-off name and is dropped.
        if (trailing && !overflow) return false;
        // Ref and branch are mandatory, so the body needs at least two NULs; "\0\0" gives empty
        // ref, empty branch and no files.
        if (segments.Count < 2) return false;

        var reference = segments[0];
        var branch = segments[1];
        var files = segments.GetRange(2, segments.Count - 2);
        // Callers learn from truncated whether changedFiles is complete, whether the size cap, a
        // cut-off name or the 500-file limit trimmed it.
        bool truncated = overflow || trailing || files.Count > MaxFiles;
        if (files.Count > MaxFiles) files = files.GetRange(0, MaxFiles);

        var payload = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["event"] = ev,
            ["sha"] = sha,
            ["ref"] = reference,
            ["branch"] = branch,
            ["changedFiles"] = files,
            ["truncated"] = truncated,
        };

        var metadata = MessageMetadata.Empty
            .With("git.event", ev)
            .With("git.sha", sha)
            .With("git.ref", reference)
            .With("git.branch", branch);

        message = new Message(payload, metadata);
        return true;
    }

    private static void SetStatus(HttpListenerContext ctx, int s)
    {
        ctx.Response.StatusCode = s;
        // Zero length closes every response with an empty body, so the status is the whole reply.
        ctx.Response.ContentLength64 = 0;
    }

    private static void TrySetStatus(HttpListenerContext ctx, int s)
    {
        try { SetStatus(ctx, s); } catch { }
    }

    /// <summary>Abort the listener (idempotent) — unblocks GetContextAsync.</summary>
    private void Close()
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        // Listener errors during shutdown are swallowed so Dispose and the cancel callback never
        // throw.
        try { _listener.Close(); } catch { }
    }

    public void Dispose() => Close();
}
