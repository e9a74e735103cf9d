using System.Runtime.Versioning;
using System.Text.Json;

using Evrizo.Core.Abstractions;

namespace Evrizo.Infrastructure.Secrets;

/// <summary>
/// Linux store: every secret lives in one JSON blob, a name-to-value map kept as a single libsecret
/// item, so each write rewrites the whole map.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class LibSecretStore : IPlatformSecretStore
{
    private readonly ILibSecretNative _native;
    private readonly Lazy<ISecretMutationLock> _lock;
    private readonly Action<Exception, string> _log;
    private readonly TimeSpan _deadline;
    private volatile bool _broken;
    private const string SchemaResource = "com.evrizo.SecretStore";

    /// <summary>Product wiring: real libsecret, the real cross-process lock
    /// held across every read-modify-write. The lock is created lazily:
    /// constructing this store touches nothing, and only an actual secret
    /// write pays for the lock.</summary>
    public LibSecretStore(Action<Exception, string> log)
        : this(new LibSecretNative(), () => new SecretMutationLock(), log, TimeSpan.FromSeconds(5)) { }

    /// <summary>Test seam with an explicit lock.</summary>
    internal LibSecretStore(ILibSecretNative native, ISecretMutationLock @lock, Action<Exception, string> log)
        : this(native, @lock, log, TimeSpan.FromSeconds(5)) { }

    /// <summary>Test seam with a store-call deadline. If libsecret or its DBus work
    /// hangs, the call is bounded instead of parking setup or key resolution
    /// indefinitely, and the circuit opens so later calls fail/degrade at once
    /// rather than parking again.</summary>
    internal LibSecretStore(ILibSecretNative native, ISecretMutationLock @lock,
        Action<Exception, string> log, TimeSpan deadline)
        : this(native, new Lazy<ISecretMutationLock>(() => @lock), log, deadline) { }

    /// <summary>Test seam: same lazy contract, with the lock's construction
    /// itself observable.</summary>
    internal LibSecretStore(ILibSecretNative native, Func<ISecretMutationLock> lockFactory,
        Action<Exception, string> log, TimeSpan deadline)
        : this(native, new Lazy<ISecretMutationLock>(lockFactory), log, deadline) { }

    // DBus clients are not safely multiplexed: concurrent method calls over the
    // same connection interleave reads and read each other's replies. In-process
    // lock, released even if the native call throws; the cross-process lock
    // handles other processes.
    private readonly SemaphoreSlim _gate = new(1, 1);

    private LibSecretStore(ILibSecretNative native, Lazy<ISecretMutationLock> @lock,
        Action<Exception, string> log, TimeSpan deadline)
    {
        _native = native;
        _lock = @lock;
        _log = log;
        _deadline = deadline;
    }

    /// <summary>
    /// Null from Read (no service, failed read, open circuit) resolves to null, the same as an
    /// unknown name.
    /// </summary>
    public Task<string?> ResolveAsync(string name, CancellationToken ct)
        => Task.FromResult(Read()?.GetValueOrDefault(name));

    /// <summary>
    /// Ordinal sort keeps the order culture-independent; an unavailable store lists as empty.
    /// </summary>
    public Task<IReadOnlyList<string>> ListAsync(CancellationToken ct)
        => Task.FromResult<IReadOnlyList<string>>(Read()?.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray()
            ?? []);

    public Task StoreAsync(string name, string secret, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("secret name must be non-empty", nameof(name));
        Mutate(m => m[name] = secret);
        return Task.CompletedTask;
    }

    public Task<bool> DeleteAsync(string name, CancellationToken ct)
    {
        bool removed = false;
        // removed is set inside the closure; it stays false if Mutate throws before the change
        // runs.
        Mutate(m => removed = m.Remove(name));
        return Task.FromResult(removed);
    }

    /// <summary>
    /// Sync wrappers block on tasks that are already complete, since the async methods do their
    /// work synchronously.
    /// </summary>
    public string? Resolve(string name) => ResolveAsync(name, CancellationToken.None).GetAwaiter().GetResult();
    public IReadOnlyList<string> List() => ListAsync(CancellationToken.None).GetAwaiter().GetResult();
    public void Store(string name, string secret) => StoreAsync(name, secret, CancellationToken.None).GetAwaiter().GetResult();
    public bool Delete(string name) => DeleteAsync(name, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>Null = no store, a failed native read, or an open circuit
    /// (treated exactly like unavailable by the caller). An EMPTY dictionary
    /// is a store that holds no secrets yet: nothing to lose, writable. A
    /// corrupt blob throws a SecretStoreException.</summary>
    private Dictionary<string, string>? Read()
    {
        if (!_native.Available) return null;
        _gate.Wait();
        try
        {
            // Runs under _gate so only one DBus call is in flight; a hang past the deadline
            // returns null and opens the circuit.
            string? blob = Bounded(() => _native.Lookup(), onTimeout: null);
            // No item reads as an empty, writable store; but a null from a timed-out lookup has
            // just opened the circuit, so it must read as unavailable rather than as "no secrets".
            if (blob is null) return _broken ? null : new Dictionary<string, string>(StringComparer.Ordinal);
            return ParseBlob(blob);
        }
        catch (LibSecretNativeException ex)
        {
            _log(ex, "secret read failed; treating as unavailable");
            return null;
        }
        finally { _gate.Release(); }
    }

    private void Mutate(Action<Dictionary<string, string>> change)
    {
        if (!_native.Available) throw new SecretStoreException(SchemaResource, "no Secret Service available");
        // Once a call has timed out, writes fail at once instead of parking again on a bus that
        // already hung.
        if (_broken) throw new SecretStoreException(SchemaResource, "secret service unresponsive");
        _gate.Wait();
        try
        {
            // The write runs on the pool so the deadline below can bound it; on timeout the task
            // is abandoned while still holding the cross-process lock.
            Task write = Task.Run(() =>
            {
                // The WHOLE read-modify-write under the cross-process lock, so
                // this process's Read() earlier in the same command can't
                // serve a stale snapshot that erases a fresher concurrent
                // change, and two concurrent writers both retain the union.
                using var held = _lock.Value.Acquire();
                // Raw write-path read: a corrupt blob throws rather than
                // being overwritten.
                Dictionary<string, string> items = ReadForWriteRaw();
                change(items);
                try
                {
                    // Emptying the map removes the item rather than storing "{}", so the last
                    // delete leaves no blob behind.
                    if (items.Count == 0) _native.Clear();
                    else _native.Store(JsonSerializer.Serialize(items));
                }
                catch (LibSecretNativeException ex)
                {
                    throw new SecretStoreException(SchemaResource, "could not write secret store", ex);
                }
            });
            // WaitAny returns -1 on timeout, so any result other than 0 means the write did not
            // finish within _deadline.
            if (Task.WaitAny([write], _deadline) != 0)
            {
                _broken = true;
                _log(new TimeoutException(), $"secret service write exceeded {_deadline.TotalSeconds:0.#}s; circuit opened");
                throw new SecretStoreException(SchemaResource, "secret service timed out");
            }
            // Within the store's own failure contract (SecretStoreException).
            write.GetAwaiter().GetResult();
        }
        finally { _gate.Release(); }
    }

    /// <summary>Write-path read, under the store gate and the cross-process
    /// lock: a lookup that reports no item reads as an EMPTY store; a corrupt
    /// blob THROWS rather than being overwritten - recovery is an explicit
    /// decision, never a silent destroy of unknown data.</summary>
    private Dictionary<string, string> ReadForWriteRaw()
    {
        string? blob;
        try { blob = _native.Lookup(); }
        catch (LibSecretNativeException ex) { throw new SecretStoreException(SchemaResource, "could not read secret store", ex); }
        if (blob is null) return new Dictionary<string, string>(StringComparer.Ordinal);
        return ParseBlob(blob);
    }

    private static Dictionary<string, string> ParseBlob(string blob)
    {
        // A blob of JSON "null" deserializes to null and is rejected like corrupt data; the copy
        // enforces ordinal keys whatever comparer the deserializer used.
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(blob)
            is { } store ? new Dictionary<string, string>(store, StringComparer.Ordinal)
            : throw new SecretStoreException(SchemaResource, "secret store blob is null"); }
        catch (JsonException ex) { throw new SecretStoreException(SchemaResource, "secret store is corrupt", ex); }
    }

    /// <summary>Run <paramref name="nativeOp"/> on a thread pool, bounded by the
    /// store deadline. On timeout the circuit opens (the stuck call is abandoned
    /// on its thread) and <paramref name="onTimeout"/> is returned so the caller
    /// treats the store as unavailable. Once open, subsequent calls return
    /// <paramref name="onTimeout"/> immediately without touching the bus.</summary>
    private T Bounded<T>(Func<T> nativeOp, T onTimeout)
    {
        // An open circuit never resets within this instance.
        if (_broken) return onTimeout;
        var op = Task.Run(nativeOp);
        if (Task.WaitAny([op], _deadline) == 0) return op.GetAwaiter().GetResult();
        _broken = true;
        _log(new TimeoutException(), $"secret service call exceeded {_deadline.TotalSeconds:0.#}s; circuit opened");
        return onTimeout;
    }

}
