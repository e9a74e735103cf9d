using System.Buffers;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Triggers;

/// <summary>
/// A <see cref="HttpListener"/> serving one exact path, with a bounded accept loop and per-request
/// handling so the single-threaded accept can never head-of-line-block a long trigger run.
/// </summary>
internal sealed class HttpTriggerServer : IDisposable
{
    /// <summary>Request-handling parallelism bound.</summary>
    private const int MaxConcurrentRequests = 64;

    /// <summary>Wall-clock budget for reading the whole request body (slowloris guard).</summary>
    private static readonly TimeSpan BodyReadDeadline = TimeSpan.FromSeconds(30);

    private readonly string _prefix, _exactPath, _method;
    private readonly int _maxBodyBytes;
    /// <summary>
    /// Null means no token is required; otherwise only the hash is kept, so both sides of the
    /// comparison are always 32 bytes long.
    /// </summary>
    private readonly byte[]? _expectedTokenHash; // SHA-256(token), compared fixed-time as hashes
    private readonly ITriggerSink _sink;
    private readonly SemaphoreSlim _slots = new(MaxConcurrentRequests);
    private readonly HttpListener _listener = new();
    private int _closed;

    public HttpTriggerServer(string prefix, string exactPath, string method, int maxBodyBytes,
                             string? token, ITriggerSink sink)
    {
        _prefix = prefix;
        _exactPath = exactPath;
        _method = method;
        _maxBodyBytes = maxBodyBytes;
        _sink = sink;
        // An empty token still produces a hash, but an empty presented header is rejected, so an
        // empty configured token admits no request.
        _expectedTokenHash = token is null ? null : SHA256.HashData(Encoding.UTF8.GetBytes(token));
    }

    /// <summary>Start the listener, turning bind failures into <see cref="InvalidOperationException"/>.</summary>
    public void Start()
    {
        _listener.Prefixes.Add(_prefix);

        // Listener timeouts can only be tuned on Windows.
        if (OperatingSystem.IsWindows())
        {
            var timeouts = _listener.TimeoutManager;
            timeouts.HeaderWait = TimeSpan.FromSeconds(15);
            timeouts.IdleConnection = TimeSpan.FromSeconds(15);
            timeouts.EntityBody = TimeSpan.FromSeconds(15);
            timeouts.RequestQueue = TimeSpan.FromSeconds(10);
        }
        // Error code 5 is access denied; any other listener failure becomes the generic bind
        // message below.
        try { _listener.Start(); }
        catch (HttpListenerException e) when (e.ErrorCode == 5)
        {
            throw new InvalidOperationException(
                $"HTTP Trigger: access denied binding '{_prefix}'. Binding all interfaces needs a one-time URL " +
                $"ACL — run once as admin: netsh http add urlacl url={_prefix} " +
                $"user={Environment.UserDomainName}\\{Environment.UserName}", e);
        }
        catch (HttpListenerException e)
        {
            throw new InvalidOperationException(
                $"HTTP Trigger: could not bind '{_prefix}' (port/path may be in use): {e.Message}", e);
        }
    }

    /// <summary>
    /// Accepts requests until <paramref name="ct"/> is cancelled. Each request takes one of the
    /// bounded slots and is handled without blocking the accept loop; the slot is released when
    /// handling ends. Cancellation closes the listener.
    /// </summary>
    public async Task AcceptLoopAsync(CancellationToken ct)
    {
        // Close is idempotent, so this registration and Dispose may both run it.
        var reg = ct.Register(Close); // stop the listener on cancel
        try
        {
            while (!ct.IsCancellationRequested)
            {
                HttpListenerContext ctx;
                // Cancellation is checked first, so any exception after cancel ends the loop
                // quietly, whatever its type.
                try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) when (ct.IsCancellationRequested) { break; }
                catch (HttpListenerException) { break; } // stopped/aborted
                catch (ObjectDisposedException) { break; } // Close raced an in-flight GetContextAsync

                // The slot is taken after accept, so at most 64 handlers run at once, and the 65th
                // accepted context waits here while holding its connection.
                try { await _slots.WaitAsync(ct).ConfigureAwait(false); }
                catch (OperationCanceledException)
                {
                    // The context was accepted but will never be handled, so it is aborted rather
                    // than left open.
                    try { ctx.Response.Abort(); break; } catch { break; } // accepted but never handled
                }

                // The continuation runs whether the handler faults, is cancelled or finishes, so
                // each slot taken is released exactly once.
                _ = HandleAsync(ctx, ct).ContinueWith(_ => _slots.Release(),
                                                      TaskScheduler.Default);
            }
        }
        finally { await reg.DisposeAsync(); }
    }

    /// <summary>
    /// Handles one request: checks cancellation, token, path, method and body size, then emits
    /// exactly one message and answers 202. Failures answer 503 (cancelled) or a generic 500.
    /// The response is always closed.
    /// </summary>
    private async Task HandleAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        try
        {
        var req = ctx.Request;
        if (ct.IsCancellationRequested) { SetStatus(ctx, 503); return; }
        // Auth is checked before path and method, so an unauthenticated caller gets 401 and cannot
        // probe which path or method is configured.
        if (!Authorized(req)) { SetStatus(ctx, 401); return; }
        if (!ExactPath(req)) { SetStatus(ctx, 404); return; }
        if (!MethodMatches(req))
        {
            ctx.Response.AddHeader("Allow", AllowValue());
            SetStatus(ctx, 405);
            return;
        }
        // This early rejection only covers a declared length; chunked bodies report -1 and are
        // capped during the read instead.
        if (req.ContentLength64 > _maxBodyBytes) { SetStatus(ctx, 413); return; }

        var (body, oversize) = await ReadCappedBodyAsync(req, ct).ConfigureAwait(false);
        if (oversize) { SetStatus(ctx, 413); return; }
        // Re-check after the body read so a cancelled run does not emit.
        if (ct.IsCancellationRequested) { SetStatus(ctx, 503); return; }

        // Emit happens only after every check passes, so rejected or cancelled requests never
        // produce a message.
        _sink.Emit(BuildMessage(req, body));
        SetStatus(ctx, 202);
        } catch (OperationCanceledException) { TrySetStatus(ctx, 503); }
        catch (Exception) { TrySetStatus(ctx, 500); } // no details leak to the client
        finally { try { ctx.Response.Close(); } catch { } }
    }

    private bool Authorized(HttpListenerRequest req)
    {
        if (_expectedTokenHash is null) return true;
        var presented = req.Headers["X-Evrizo-Token"];
        if (string.IsNullOrEmpty(presented)) return false;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(presented));
        return CryptographicOperations.FixedTimeEquals(hash, _expectedTokenHash);
    }

    /// <summary>The request path, normalized with <see cref="NormalizePath"/>, must equal the
    /// configured path exactly.</summary>
    private bool ExactPath(HttpListenerRequest req) => NormalizePath(req.Url?.AbsolutePath ?? "/")
        .Equals(_exactPath, StringComparison.Ordinal);

    private bool MethodMatches(HttpListenerRequest req)
        => _method == "ANY" || req.HttpMethod.Equals(_method, StringComparison.OrdinalIgnoreCase);

    private string AllowValue() => _method == "ANY"
        ? "GET, POST, PUT, DELETE, PATCH, HEAD, OPTIONS" : _method;

    /// <summary>
    /// Reads the whole body while enforcing the size cap, so chunked bodies are bounded too and
    /// nothing is buffered past the cap. The read is limited by <see cref="BodyReadDeadline"/>;
    /// expiry surfaces as <see cref="OperationCanceledException"/>.
    /// </summary>
    private async Task<(string Body, bool Oversize)> ReadCappedBodyAsync(
        HttpListenerRequest req, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(BodyReadDeadline);
        var token = deadline.Token;

        using var ms = new MemoryStream();
        var buffer = ArrayPool<byte>.Shared.Rent(8192);
        try
        {
            int n;
            while ((n = await req.InputStream.ReadAsync(buffer.AsMemory(0, buffer.Length), token).ConfigureAwait(false)) > 0)
            {
                // Checking before the write means the buffer never grows past the cap, e.g. a cap
                // of 10000 rejects on the second 8192-byte chunk.
                if (ms.Length + n > _maxBodyBytes) return ("", true);
                ms.Write(buffer, 0, n);
            }
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
        // Invalid UTF-8 sequences decode to replacement characters rather than failing the
        // request.
        var body = Encoding.UTF8.GetString(ms.ToArray());

        // Strip a leading UTF-8 BOM.
        if (body.Length > 0 && body[0] == '\uFEFF') body = body[1..];
        return (body, false);
    }

    private Message BuildMessage(HttpListenerRequest req, string body)
    {
        var meta = MessageMetadata.Empty
            .With("http.method", req.HttpMethod)
            .With("http.path", req.Url?.AbsolutePath ?? "/")
            .With("http.query", RedactToken(req.Url?.Query ?? ""))
            .With("http.remote", req.RemoteEndPoint?.ToString() ?? "");
        // Malformed application/json is carried verbatim and only flagged in the metadata.
        if (IsJsonContentType(req.ContentType) && body.Trim().Length > 0 && !ParsesAsJson(body))
            meta = meta.With("http.bodyParseError", true);
        return new Message(body, meta);
    }

    /// <summary>Leading slash, no trailing slash; empty becomes <c>/</c>.</summary>
    internal static string NormalizePath(string path)
    {
        if (string.IsNullOrEmpty(path)) return "/";
        if (!path.StartsWith('/')) path = "/" + path;
        // Only strips when longer than one character, so "/" stays "/"; "/a//" becomes "/a".
        if (path.Length > 1) path = path.TrimEnd('/');
        return path.Length == 0 ? "/" : path;
    }

    /// <summary>Query string without its leading <c>?</c> and without any <c>token</c> parameter;
    /// every other parameter is kept verbatim. Keys are also compared after percent-decoding.
    /// </summary>
    internal static string RedactToken(string query)
    {
        if (string.IsNullOrEmpty(query)) return "";
        var q = query.StartsWith('?') ? query[1..] : query;
        if (q.Length == 0) return "";

        var kept = new List<string>();
        foreach (var pair in q.Split('&'))
        {
            var eq = pair.IndexOf('=');
            // A pair with no '=' is a bare key and is matched as a whole, e.g. "token" alone is
            // removed.
            var name = eq < 0 ? pair : pair[..eq];
            // Empty pairs from "&&" are kept, so the remaining parameters keep their original
            // spacing.
            if (!IsTokenKey(name)) kept.Add(pair);
        }
        return string.Join("&", kept);
    }

    private static bool IsTokenKey(string name)
    {
        if (name.Equals("token", StringComparison.OrdinalIgnoreCase)) return true;
        try
        {
            // Catches encoded keys such as "%74oken", which decodes to "token".
            return Uri.UnescapeDataString(name).Equals("token", StringComparison.OrdinalIgnoreCase);
        }
        catch (UriFormatException) { return false; }
    }

    /// <summary>True when the media type (parameters after <c>;</c> stripped, whitespace trimmed)
    /// is <c>application/json</c>, case-insensitively.</summary>
    private static bool IsJsonContentType(string? contentType)
    {
        if (string.IsNullOrEmpty(contentType)) return false;
        var semi = contentType.IndexOf(';');
        var type = (semi < 0 ? contentType : contentType[..semi]).Trim();
        return type.Equals("application/json", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ParsesAsJson(string body)
    {
        try { using var _ = JsonDocument.Parse(body); return true; }
        catch (JsonException) { return false; }
    }

    private static void SetStatus(HttpListenerContext ctx, int status)
    {
        ctx.Response.StatusCode = status;
        // Zero length sends status-only responses with an empty body.
        ctx.Response.ContentLength64 = 0;
    }

    private static void TrySetStatus(HttpListenerContext ctx, int status)
    {
        try { SetStatus(ctx, status); } catch { }
    }

    private void Close()
    {
        // Only the first caller closes; later calls from cancel or Dispose return at once.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        try { _listener.Close(); } catch { }
    }

    public void Dispose() => Close();
}
