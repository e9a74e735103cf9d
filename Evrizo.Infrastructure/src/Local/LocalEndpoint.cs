using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Evrizo.Infrastructure.Local;

/// <summary>
/// The pieces every machine-local endpoint shares: single-owner lock files, bearer tokens, and
/// the Host, Origin and Authorization checks that keep web pages (DNS rebinding, cross-site
/// requests) away from servers meant for local programs.
/// </summary>
public static class LocalEndpoint
{
    private const string BearerPrefix = "Bearer ";
    private static readonly TimeSpan AcquirePoll = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// Takes the lock file exclusively for as long as the returned stream stays open; throws
    /// <see cref="IOException"/> when another owner holds it, in this process or another.
    /// </summary>
    public static FileStream Own(string lockPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(lockPath))!);
        var options = new FileStreamOptions
        {
            Mode = FileMode.OpenOrCreate,
            Access = FileAccess.ReadWrite,
            Share = FileShare.None,
        };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        return new FileStream(lockPath, options);
    }

    /// <summary>Waits until the lock file can be owned, polling until <paramref name="ct"/> ends.</summary>
    public static async Task<FileStream> AcquireAsync(string lockPath, TimeProvider time, CancellationToken ct)
    {
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                return Own(lockPath);
            }
            catch (IOException) when (!ct.IsCancellationRequested)
            {
                await Task.Delay(AcquirePoll, time, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>A random 256-bit token, URL-safe base64 without padding.</summary>
    public static string NewToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// For endpoints without a TCP port (a Unix socket or a named pipe): clients address them as
    /// a loopback host on the default HTTP port.
    /// </summary>
    public static bool AllowsHost(string host, int port) => AllowsHost(host, port, 80);

    /// <summary>
    /// The Host header names a loopback host and, when it names a port, the port this server
    /// listens on.
    /// </summary>
    public static bool AllowsHost(string host, int? port, int localPort) =>
        IsLoopbackName(host) && (port is null || port == localPort);

    /// <summary>An Origin is allowed only when it is an http(s) page served from a loopback host.</summary>
    public static bool AllowsOrigin(string origin) =>
        Uri.TryCreate(origin, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
        && IsLoopbackName(uri.Host);

    /// <summary>
    /// The header is exactly <c>Bearer &lt;token&gt;</c>. Both sides are hashed before a
    /// constant-time compare, so neither the content nor the length of the token leaks.
    /// </summary>
    public static bool AllowsBearer(string? authorizationHeader, byte[] tokenUtf8)
    {
        if (authorizationHeader is null || tokenUtf8.Length == 0
            || !authorizationHeader.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var presented = SHA256.HashData(Encoding.UTF8.GetBytes(authorizationHeader[BearerPrefix.Length..]));
        return CryptographicOperations.FixedTimeEquals(presented, SHA256.HashData(tokenUtf8));
    }

    private static bool IsLoopbackName(string host)
    {
        var name = host.Trim('[', ']');
        return string.Equals(name, "localhost", StringComparison.OrdinalIgnoreCase)
               || (IPAddress.TryParse(name, out var address) && IPAddress.IsLoopback(address));
    }
}
