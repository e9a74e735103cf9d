using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using Evrizo.Infrastructure.Local;

namespace Evrizo.Tests.AdeHost;

/// <summary>
/// The host started from its build output (the agent stand-in lies beside it) on a state root, and
/// an HTTP client over its Unix socket; the token is the one from host.json.
/// </summary>
public sealed class AdeHostProcess(string root) : IAsyncDisposable
{
    public static readonly string Program = typeof(AdeHostProcess).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "AdeHost").Value!;

    public Process Process { get; } = Process.Start(Path.ChangeExtension(Program, OperatingSystem.IsWindows() ? ".exe" : null), ["--state-dir", root, "--isolated"])!;
    public HttpClient Http { get; private set; } = null!;
    public string Token { get; private set; } = "";

    /// <summary>Waits for the host to publish host.json, then connects to its socket.</summary>
    public async Task ConnectAsync(CancellationToken timeout)
    {
        HostInstance? instance;
        while ((instance = HostInstance.Find(root)) is null) await Task.Delay(50, timeout);
        Token = instance.Token;
        Http = new HttpClient(new SocketsHttpHandler
        {
            ConnectCallback = async (_, ct) =>
            {
                var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                await socket.ConnectAsync(new UnixDomainSocketEndPoint(instance.Address), ct);
                return new NetworkStream(socket, ownsSocket: true);
            },
        }) { BaseAddress = new Uri("http://localhost/") };
    }

    public async ValueTask DisposeAsync()
    {
        Http?.Dispose();
        if (!Process.HasExited)
        {
            Process.Kill(entireProcessTree: true);
            await Process.WaitForExitAsync();
        }
        Process.Dispose();
    }
}
