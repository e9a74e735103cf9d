using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Evrizo.Mcp.Shared;

/// <summary>
/// Carries an MCP client's stdio session to a shared server over Streamable HTTP, adding the
/// server's bearer token on the way, so the client is configured with a command and never holds
/// the token.
/// </summary>
public static class McpStdioRelay
{
    /// <summary>
    /// Relays until the client closes its input or the server ends the session; a failure to
    /// reach the server propagates.
    /// </summary>
    public static async Task RunAsync(int port, string token, Stream input, Stream output, CancellationToken ct)
    {
        // Proxies are bypassed so the token never leaves this machine; a tool call may run for
        // hours, so no request timeout applies.
        var http = new HttpClient(new SocketsHttpHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };
        var options = new HttpClientTransportOptions
        {
            Endpoint = new Uri($"http://127.0.0.1:{port}/"),
            TransportMode = HttpTransportMode.StreamableHttp,
            AdditionalHeaders = new Dictionary<string, string> { ["Authorization"] = "Bearer " + token },
        };
        await using var server = await new HttpClientTransport(options, http, ownsHttpClient: true).ConnectAsync(ct);
        await using var client = new StreamServerTransport(input, output, "evrizo");

        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var toServer = PumpAsync(client, server, stop.Token);
        var toClient = PumpAsync(server, client, stop.Token);
        var first = await Task.WhenAny(toServer, toClient);
        await stop.CancelAsync();
        // The direction that ended first says why the relay ends; the other one only stops.
        await first;
    }

    private static async Task PumpAsync(ITransport from, ITransport to, CancellationToken ct)
    {
        await foreach (var message in from.MessageReader.ReadAllAsync(ct))
            await to.SendMessageAsync(message, ct);
    }
}
