namespace Evrizo.Core.Abstractions;

public interface IHttpClient
{
    /// <summary>Throws <see cref="HttpTransportException"/> when no response can be had.</summary>
    Task<HttpResponse> SendAsync(HttpRequest request, CancellationToken ct);
}
