using System.Globalization;
using System.Net;
using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Triggers;

/// <summary>
/// REACTIVE HTTP trigger ("HTTP Trigger"): an <see cref="ITriggerSource"/> that on
/// each matching incoming request <b>starts a fresh run</b> (fire-and-forget — the
/// response is returned immediately and the run's own Output results are NOT sent
/// back to the caller). It hosts a local webhook via <see cref="HttpListener"/> on
/// a configurable port + path.
///
/// Trust boundary: plain HTTP — no built-in TLS (internet use is via a
/// TLS-terminating tunnel in front of it). A shared secret is REQUIRED when bind=all
/// and, when set, sent as the <c>X-Evrizo-Token</c> header
/// (constant-time compare). Bind defaults to localhost (loopback only). An
/// untrusted listener on bind=all without a secret would be a remote-trigger
/// vector — refused.
/// </summary>
public sealed class HttpTriggerNode : ITriggerSource
{
    private readonly ICredentialStore _credentials;
    private HttpTriggerServer? _server;

    public HttpTriggerNode(ICredentialStore credentials)
    {
        _credentials = credentials;
    }

    public NodeDescriptor Descriptor { get; } = new(
        Type: "trigger.http",
        DisplayName: "HTTP Trigger",
        Description: "Hosts a local webhook: each incoming HTTP request starts a fresh run (202 Accepted, fire-and-forget). Plain HTTP only — for internet use, front it with a TLS-terminating tunnel (cloudflared/ngrok). A shared secret (credentialRef) is REQUIRED when bind=all and is sent as the X-Evrizo-Token header; use a generated high-entropy token (≥ 32 random chars).",
        Category: "Triggers",
        Icon: "http-in");

    public IReadOnlyList<PortDescriptor> Outputs { get; } =
    [
        new PortDescriptor("request", PortKind.Text),
    ];

    public IReadOnlyList<ParameterDescriptor> Parameters { get; } = new ParameterDescriptor[]
    {
        new(
            "port",
            PortKind.Text,
            false,
            "8080",
            "Port",
            null,
            ParameterEditor.Number),
        new(
            "path",
            PortKind.Text,
            false,
            "/",
            "Path",
            null,
            ParameterEditor.Text),
        new(
            "method",
            PortKind.Text,
            false,
            "POST",
            "Method",
            null,
            ParameterEditor.Dropdown,
            new[] { "GET", "POST", "PUT", "ANY" }),
        new(
            "bind",
            PortKind.Text,
            false,
            "localhost",
            "Bind",
            "localhost = 127.0.0.1 only; all = every interface (requires a credentialRef).",
            ParameterEditor.Dropdown,
            new[] { "localhost", "all" }),
        new(
            "credentialRef",
            PortKind.Text,
            false,
            "",
            "Auth token (credentialRef)",
            "Named secret compared (constant-time) against the X-Evrizo-Token header. Required when bind=all.",
            ParameterEditor.Credential),
        new(
            "maxBodyBytes",
            PortKind.Text,
            false,
            "1048576",
            "Max body (bytes)",
            null,
            ParameterEditor.Number),
    };

    public async Task RunAsync(ITriggerSink sink, TriggerRunContext ctx, CancellationToken ct)
    {
        var nodeId = ctx.NodeId;
        var parameters = ctx.Parameters;

        // port — integer 1–65535.
        var portRaw = parameters.GetValueOrDefault("port");
        // A null or non-numeric port fails TryParse and lands in the same error; 0 is refused
        // since the hooks-free webhook needs a fixed, known port.
        if (!int.TryParse(portRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var port)
            || port is < 1 or > 65535)
            throw new InvalidOperationException(
                $"HTTP Trigger '{nodeId}': invalid port '{portRaw}' (1–65535).");

        // maxBodyBytes — integer ≥ 1 (cap the request body to avoid unbounded buffering).
        var maxBodyRaw = parameters.GetValueOrDefault("maxBodyBytes");
        // Kept as int, so the cap is at most int.MaxValue; the default 1048576 is 1 MiB.
        if (!int.TryParse(maxBodyRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var maxBodyBytes)
            || maxBodyBytes < 1)
            throw new InvalidOperationException(
                $"HTTP Trigger '{nodeId}': invalid maxBodyBytes '{maxBodyRaw}' (≥ 1).");

        // method — exact set.
        var method = (parameters.GetValueOrDefault("method") ?? "POST").Trim().ToUpperInvariant();
        // Normalized to upper case first, so "post" is accepted as POST; "ANY" is a valid choice,
        // not an HTTP method.
        if (!Methods.Contains(method))
            throw new InvalidOperationException(
                $"HTTP Trigger '{nodeId}': invalid method '{method}' (GET/POST/PUT/ANY).");

        // bind — exact set.
        var bind = (parameters.GetValueOrDefault("bind") ?? "localhost").Trim().ToLowerInvariant();
        if (bind is not ("localhost" or "all"))
            throw new InvalidOperationException(
                $"HTTP Trigger '{nodeId}': invalid bind '{bind}' (localhost/all).");
        var bindAll = bind == "all";

        // credentialRef — when bind=all the SECRET IS REQUIRED: an untrusted
        // listener on all interfaces without a token would be a remote-trigger vector.
        var credentialRef = (parameters.GetValueOrDefault("credentialRef") ?? "").Trim();
        string? token = null;
        // With a credentialRef set the secret is mandatory whatever the bind mode, and a blank
        // resolved value stops the run instead of checking against empty.
        if (credentialRef.Length > 0)
        {
            token = _credentials.Resolve(credentialRef);
            if (string.IsNullOrWhiteSpace(token))
                throw new InvalidOperationException(
                    $"HTTP Trigger '{nodeId}': resolved auth token is blank — refusing to run with an empty secret.");
        }
        else if (bindAll)
        {
            throw new InvalidOperationException(
                $"HTTP Trigger '{nodeId}': bind=all requires a shared secret (credentialRef) — refusing to expose an unauthenticated endpoint beyond localhost.");
        }

        // NormalizePath yields "/" or a path without a trailing slash; the prefix below appends
        // one because HttpListener prefixes must end in "/".
        var normalizedPath = HttpTriggerServer.NormalizePath(parameters.GetValueOrDefault("path") ?? "/");

        // Listener prefix: bind=all uses '+' (all interfaces); bind=localhost uses '127.0.0.1'.
        var bindHost = bindAll ? "+" : "127.0.0.1";
        var prefix = $"http://{bindHost}:{port}{(normalizedPath == "/" ? "/" : normalizedPath + "/")}";

        // Kept in a field so DisposeAsync can stop a server whose RunAsync is still waiting in the
        // accept loop.
        var server = new HttpTriggerServer(prefix, normalizedPath, method, maxBodyBytes, token, sink);
        _server = server;

        try
        {
            server.Start();
            await server.AcceptLoopAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            server.Dispose();
        }
    }

    public ValueTask DisposeAsync()
    {
        _server?.Dispose();
        _server = null;
        return ValueTask.CompletedTask;
    }

    private static readonly HashSet<string> Methods = new(StringComparer.Ordinal)
        { "GET", "POST", "PUT", "ANY" };
}
