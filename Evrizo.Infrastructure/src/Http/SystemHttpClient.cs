using System.Text;
using Evrizo.Core.Abstractions;

namespace Evrizo.Infrastructure.Http;

/// <summary>
/// <see cref="IHttpClient"/> over <see cref="System.Net.Http.HttpClient"/>. The response body is
/// read up to the request's byte cap; a request that exceeds its timeout comes back as a
/// <see cref="HttpResponse"/> with TimedOut set, and a failure to reach the server as a
/// <see cref="HttpTransportException"/>.
/// </summary>
public sealed class SystemHttpClient : IHttpClient
{
    // One handler for the process, so connections are pooled; each request bounds itself.
    private static readonly HttpClient Shared = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = true,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    })
    {
        Timeout = Timeout.InfiniteTimeSpan,
    };

    public async Task<HttpResponse> SendAsync(HttpRequest request, CancellationToken ct)
    {
        using var timeout = request.TimeoutMs > 0
            ? new CancellationTokenSource(request.TimeoutMs)
            : new CancellationTokenSource();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        using var message = new HttpRequestMessage(new HttpMethod(request.Method), request.Url);
        if (request.Body is not null)
        {
            message.Content = new StringContent(request.Body, new UTF8Encoding(false));
        }

        foreach (var (name, value) in request.Headers)
        {
            // Content headers (Content-Type and the like) belong to the body; others to the request.
            if (!message.Headers.TryAddWithoutValidation(name, value))
            {
                message.Content ??= new ByteArrayContent([]);
                message.Content.Headers.Remove(name);
                message.Content.Headers.TryAddWithoutValidation(name, value);
            }
        }

        try
        {
            using var response = await Shared
                .SendAsync(message, HttpCompletionOption.ResponseHeadersRead, linked.Token)
                .ConfigureAwait(false);
            var (body, truncated) = await ReadCappedAsync(response, request.MaxResponseBytes, linked.Token)
                .ConfigureAwait(false);
            var headers = response.Headers
                .Concat(response.Content.Headers)
                .SelectMany(h => h.Value.Select(v => (h.Key, v)))
                .ToList();
            return new HttpResponse((int)response.StatusCode, headers, body, truncated, false);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            return new HttpResponse(0, [], [], false, true);
        }
        catch (HttpRequestException ex)
        {
            throw new HttpTransportException(ex.Message, ex);
        }
    }

    /// <summary>Reads at most <paramref name="maxBytes"/> bytes (no cap when zero or less); one
    /// byte more is requested only to learn whether the body was cut.</summary>
    private static async Task<(byte[] Body, bool Truncated)> ReadCappedAsync(HttpResponseMessage response,
        long maxBytes, CancellationToken ct)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        var limit = maxBytes > 0 ? maxBytes : long.MaxValue;
        int read;
        while ((read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
        {
            var room = limit - buffer.Length;
            if (read > room)
            {
                buffer.Write(chunk, 0, (int)room);
                return (buffer.ToArray(), true);
            }

            buffer.Write(chunk, 0, read);
        }

        return (buffer.ToArray(), false);
    }
}
