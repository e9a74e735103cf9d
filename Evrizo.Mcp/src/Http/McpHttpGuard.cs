using System.Text;
using Evrizo.Infrastructure.Local;
using Microsoft.AspNetCore.Http;

namespace Evrizo.Mcp.Http;

/// <summary>
/// Guards a loopback-only, publicly shareable MCP server against drive-by and
/// cross-origin browser attacks:
/// - rejects any non-loopback Host/Origin (defeats DNS rebinding),
/// - requires a bearer token that equals the random per-run token (defeats a rogue
///   local process or an unauthenticated cross-origin browser request).
/// Enforcement lives in this middleware for all transports (not the MCP SDK's remote
/// host-validation hook, which shipped below the vulnerability's MCP fix version).
/// </summary>
internal sealed class McpHttpGuard(string token, McpActivityTracker tracker)
{
    private readonly byte[] _token = Encoding.UTF8.GetBytes(token);

    public async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        var request = context.Request;

        // Host and Origin are checked before the token, so a rebinding or cross-origin request is
        // refused with 403 whatever it carries.
        if (!IsLoopbackHost(request.Host, context.Connection.LocalPort)
            || !IsLoopbackOrigin(request.Headers.Origin))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        if (!HasToken(request.Headers.Authorization))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            // The challenge header tells a client which scheme to retry with.
            context.Response.Headers.WWWAuthenticate = "Bearer";
            return;
        }

        if (!tracker.TryBegin())
        {
            // The server is idle and shutting down; the client reconnects and
            // starts a fresh one.
            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            // A one-second retry gives the stopping server time to exit, so the reconnect starts a
            // fresh one.
            context.Response.Headers.RetryAfter = "1";
            return;
        }

        try
        {
            await next(context);
        }
        finally
        {
            // Runs even when the pipeline throws, so a failed request never keeps the in-flight
            // count up.
            tracker.End();
        }
    }

    private static bool IsLoopbackHost(HostString host, int localPort) =>
        LocalEndpoint.AllowsHost(host.Host, host.Port, localPort);

    private static bool IsLoopbackOrigin(Microsoft.Extensions.Primitives.StringValues origin)
    {
        // No Origin header (non-browser client) is fine; a present-but-foreign one is not.
        if (origin.Count == 0) return true;
        // Several Origin values cannot be checked as one, so they are refused.
        if (origin.Count != 1) return false;
        var value = origin[0];
        return value is not null && LocalEndpoint.AllowsOrigin(value);
    }

    // A request carries exactly one credential, and comparing the whole header (not its
    // parsed token) keeps an empty-token or multi-token Authorization header refused.
    private bool HasToken(Microsoft.Extensions.Primitives.StringValues authorization) =>
        authorization.Count == 1 && LocalEndpoint.AllowsBearer(authorization[0], _token);
}
