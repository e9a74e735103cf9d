using System.Text;
using Evrizo.Core.Abstractions;
using Evrizo.Infrastructure.Http;
using Xunit;

namespace Evrizo.Tests.Infrastructure;

public class SystemHttpClientTests
{
    private readonly SystemHttpClient client = new();

    [Fact]
    public async Task SendsMethodHeadersAndBodyAndReadsTheResponse()
    {
        // Echoes method, path, header and body, so one assertion checks that all four arrived.
        using var server = new LoopbackServer((request, body) =>
            Task.FromResult((201, $"{request.HttpMethod} {request.Url!.AbsolutePath} {request.Headers["X-Tag"]} {body}")));

        // 5000 ms timeout and a 1024-byte cap, both far above what this exchange needs.
        var response = await client.SendAsync(
            new HttpRequest("PUT", server.Url + "items", [("X-Tag", "t1")], "payload", 5000, 1024),
            TestContext.Current.CancellationToken);

        Assert.Equal(201, response.StatusCode);
        Assert.Equal("PUT /items t1 payload", Encoding.UTF8.GetString(response.Body));
        Assert.False(response.BodyTruncated || response.TimedOut);
    }

    [Fact]
    public async Task CutsTheBodyAtTheCap()
    {
        using var server = new LoopbackServer((_, _) => Task.FromResult((200, "0123456789")));

        // A 4-byte cap cuts "0123456789" to "0123" and sets BodyTruncated.
        var response = await client.SendAsync(new HttpRequest("GET", server.Url, [], null, 5000, 4),
            TestContext.Current.CancellationToken);

        Assert.Equal("0123", Encoding.UTF8.GetString(response.Body));
        Assert.True(response.BodyTruncated);
    }

    [Fact]
    public async Task ASlowServerTimesOut()
    {
        using var server = new LoopbackServer(async (_, _) =>
        {
            // 3000 ms against a 200 ms timeout. The client reports TimedOut instead of throwing.
            await Task.Delay(3000);
            return (200, "late");
        });

        var response = await client.SendAsync(new HttpRequest("GET", server.Url, [], null, 200, 1024),
            TestContext.Current.CancellationToken);

        Assert.True(response.TimedOut);
    }
}
