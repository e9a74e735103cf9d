using System.Globalization;
using System.IO.Pipes;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Evrizo.Shared.Ade;

namespace Evrizo.Infrastructure.Local;

/// <summary>
/// Talks to a running ADE host over its local endpoint: HTTP over the Unix socket (or, on
/// Windows, the named pipe) that <see cref="HostInstance.Address"/> names. Every request carries
/// the host's bearer token and a loopback Host header, and never an Origin header, which the host
/// refuses as a browser request.
/// </summary>
public sealed class AdeHostClient : IDisposable
{
    // The host reads and writes /command and /stop bodies with the web defaults: camelCase names,
    // matched case-insensitively.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient http;

    public AdeHostClient(HostInstance instance)
    {
        Instance = instance;
        var handler = new SocketsHttpHandler
        {
            ConnectCallback = (_, ct) => ConnectAsync(instance.Address, ct),
        };

        // Runs may be waited on for as long as they take; callers bound a request with their token.
        http = new HttpClient(handler)
        {
            BaseAddress = new Uri("http://localhost/"),
            Timeout = Timeout.InfiniteTimeSpan,
        };
        http.DefaultRequestHeaders.Authorization = new("Bearer", instance.Token);
        // The host localises the texts in its replies to the request's language.
        var culture = CultureInfo.CurrentUICulture.Name;
        if (culture.Length > 0)
        {
            http.DefaultRequestHeaders.AcceptLanguage.ParseAdd(culture);
        }
    }

    /// <summary>The host this client talks to.</summary>
    public HostInstance Instance { get; }

    /// <summary>
    /// Sends one command and returns the host's reply. Failures of the command itself come back
    /// in <see cref="CommandReply.Error"/>; an unreachable host or an HTTP status other than
    /// success throws <see cref="HttpRequestException"/> (or <see cref="IOException"/>).
    /// </summary>
    public async Task<CommandReply> CommandAsync(AdeCommand command, CancellationToken ct)
    {
        using var response = await http.PostAsJsonAsync("command", command, Json, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<CommandReply>(Json, ct).ConfigureAwait(false)
               ?? throw new HttpRequestException("The ADE host sent an empty reply.");
    }

    /// <summary>
    /// Asks the host to stop. With <paramref name="onlyIdle"/> the host refuses (409) while any
    /// work is running, which throws <see cref="HttpRequestException"/>.
    /// </summary>
    public async Task StopAsync(string project, bool onlyIdle, CancellationToken ct)
    {
        using var response = await http.PostAsJsonAsync("stop", new StopRequest(onlyIdle, project), Json, ct)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Follows the host's view of <paramref name="project"/> (a full path): the current view
    /// first, then each newer one, until the host ends the stream or <paramref name="ct"/> is
    /// cancelled. <paramref name="client"/> names this watcher, whose focus the host drops when
    /// the stream ends.
    /// </summary>
    public async IAsyncEnumerable<ProjectView> EventsAsync(
        string project, string client, [EnumeratorCancellation] CancellationToken ct)
    {
        var query = "events?project=" + Uri.EscapeDataString(project) + "&client=" + Uri.EscapeDataString(client);
        using var response = await http.GetAsync(query, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var reader = new StreamReader(stream);
        // One JSON view per line.
        while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
        {
            if (line.Length > 0 && JsonSerializer.Deserialize<ProjectView>(line, Json) is { } view)
            {
                yield return view;
            }
        }
    }

    public void Dispose() => http.Dispose();

    private static async ValueTask<Stream> ConnectAsync(string address, CancellationToken ct)
    {
        if (OperatingSystem.IsWindows())
        {
            var pipe = new NamedPipeClientStream(".", address, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await pipe.ConnectAsync(ct).ConfigureAwait(false);
                return pipe;
            }
            catch
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }

        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            await socket.ConnectAsync(new UnixDomainSocketEndPoint(address), ct).ConfigureAwait(false);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    private sealed record StopRequest(bool OnlyIdle, string Project);
}
