using System.Net.Http.Headers;

namespace Evrizo.Mcp.Shared;

/// <summary>Stops another build's server over its authenticated shutdown endpoint.</summary>
public sealed class HttpSharedServerStopper : ISharedServerStopper
{
    /// <summary>
    /// The interface call discards the status; only TryRequestStopAsync lets a caller tell a
    /// refusal from silence.
    /// </summary>
    public Task RequestStopAsync(McpInstance server, CancellationToken ct) => TryRequestStopAsync(server, ct);

    /// <summary>The endpoint's status if it answered; null if it did not answer at all.</summary>
    public static async Task<System.Net.HttpStatusCode?> TryRequestStopAsync(
        McpInstance server, CancellationToken ct)
    {
        // Proxies are bypassed so the request reaches this machine's loopback listener and the
        // bearer token never leaves it; five seconds bounds a wedged listener.
        using var http = new HttpClient(new SocketsHttpHandler { UseProxy = false })
                         { Timeout = TimeSpan.FromSeconds(5) };
        using var request = new HttpRequestMessage(
            HttpMethod.Post, $"http://127.0.0.1:{server.Port}/shutdown");
        // The shutdown endpoint is guarded like every other, so the target's own token is what
        // lets one build stop another.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", server.Token);
        try
        {
            using var response = await http.SendAsync(request, ct);
            return response.StatusCode;
        }
        // A server that already died, or a listener we cannot verify: tell the caller
        // it did not answer, and let it decide whether the wait timed out.
        catch (HttpRequestException)
        {
            return null;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // A timeout from HttpClient's own limit counts as no answer, while the caller's
            // cancellation still propagates.
            return null;
        }
    }
}
