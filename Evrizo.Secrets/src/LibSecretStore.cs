using System.Runtime.Versioning;
using System.Text.Json;

namespace Evrizo.Secrets;

/// <summary>
/// Linux secret store over Secret Service (libsecret): a single name→secret JSON map
/// held as one item under a fixed single-string-attribute schema. Mirrors Windows
/// <see cref="DpapiSecretStore"/>'s whole-map read-modify-write model; sync-over-async
/// over the libsecret *_sync calls with a bounded deadline and circuit breaker for an
/// unresponsive service.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class LibSecretStore : IPlatformSecretStore
{
    // The schema name is the Secret Service ON-DISK identity — fixed for store
    // compatibility, never renamed.
    private const string SchemaResource = "com.evrizo.SecretStore";

    private readonly ILibSecretNative _native;
    private readonly Lazy<ISecretMutationLock> _lock;
    private readonly Action<Exception, string> _log;
    private readonly TimeSpan _deadline;
    /// <summary>
    /// One in-process caller at a time for both reads and writes; the cross-process lock is taken
    /// separately inside Mutate.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Once set, this is never reset for this instance: reads return null and writes refuse until a
    /// new store is built.
    /// </summary>
    private volatile bool _broken;

    public LibSecretStore(Action<Exception, string> log)
        : this(new LibSecretNative(), new Lazy<ISecretMutationLock>(() => new SecretMutationLock()), log, TimeSpan.FromSeconds(5))
    {
    }

    internal LibSecretStore(ILibSecretNative native, ISecretMutationLock @lock, Action<Exception, string> log)
        : this(native, @lock, log, TimeSpan.FromSeconds(5))
    {
    }

    internal LibSecretStore(ILibSecretNative native, ISecretMutationLock @lock, Action<Exception, string> log, TimeSpan deadline)
        : this(native, new Lazy<ISecretMutationLock>(() => @lock), log, deadline)
    {
    }

    // Lets a test inject a lock factory, so the lock is only built when it is first
    // actually needed. Injection only.
    internal LibSecretStore(ILibSecretNative native, Func<ISecretMutationLock> lockFactory, Action<Exception, string> log, TimeSpan deadline)
        : this(native, new Lazy<ISecretMutationLock>(lockFactory), log, deadline)
    {
    }

    private LibSecretStore(ILibSecretNative native, Lazy<ISecretMutationLock> @lock, Action<Exception, string> log, TimeSpan deadline)
    {
        _native = native;
        _lock = @lock;
        _log = log;
        _deadline = deadline;
    }

    public Task<string?> ResolveAsync(string name, CancellationToken ct)
    {
        // A null map (no service, failure, open circuit) resolves every name to null.
        var map = Read();
        return Task.FromResult(map?.GetValueOrDefault(name));
    }

    public Task<IReadOnlyList<string>> ListAsync(CancellationToken ct)
    {
        var map = Read();
        return Task.FromResult<IReadOnlyList<string>>(map is null ? Array.Empty<string>() : map.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray());
    }

    // Store must DISTINGUISH present-but-unreadable from absent: substituting {} (Read()'s
    // absence branch) would write-clobber the existing blob.
    public Task StoreAsync(string name, string secret, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("secret name must be non-empty", nameof(name));
        Mutate(m => m[name] = secret);
        return Task.CompletedTask;
    }

    public Task<bool> DeleteAsync(string name, CancellationToken ct)
    {
        var removed = false;
        // The flag is assigned inside the worker thread; WaitAny plus GetResult complete it before
        // it is read, and a timeout throws before the read.
        Mutate(m => removed = m.Remove(name));
        return Task.FromResult(removed);
    }

    // Synchronous forwarders.
    public string? Resolve(string name) => ResolveAsync(name, CancellationToken.None).GetAwaiter().GetResult();

    public IReadOnlyList<string> List() => ListAsync(CancellationToken.None).GetAwaiter().GetResult();

    public void Store(string name, string secret) => StoreAsync(name, secret, CancellationToken.None).GetAwaiter().GetResult();

    public bool Delete(string name) => DeleteAsync(name, CancellationToken.None).GetAwaiter().GetResult();

    private Dictionary<string, string>? Read()
    {
        if (!_native.Available) return null;
        _gate.Wait();
        try
        {
            var blob = Bounded(_native.Lookup, null);
            // A null blob means "no item" only while the circuit is closed; if Bounded timed out,
            // it reports unavailable (null) instead of an empty store.
            if (blob is null) return _broken ? null : new Dictionary<string, string>(StringComparer.Ordinal);
            // A corrupt blob throws SecretStoreException, which the catch below does not turn into
            // null, so readers see corruption as an error.
            return ParseBlob(blob);
        }
        catch (LibSecretNativeException e)
        {
            // Read is best-effort-absent; details go to the log only, never to a caller
            // string.
            _log(e, "secret read failed; treating as unavailable");
            return null;
        }
        finally { _gate.Release(); }
    }

    // Writes CAN throw: Store/Delete are additive and must never overwrite-from-empty,
    // so a broken/unresponsive/corrupt store fails closed with a typed refusal rather
    // than returning a silent absent.
    private void Mutate(Action<Dictionary<string, string>> change)
    {
        // These checks come before the gate, so a refused write never blocks behind another
        // caller.
        if (!_native.Available) throw new SecretStoreException(SchemaResource, "no Secret Service available");
        if (_broken) throw new SecretStoreException(SchemaResource, "secret service unresponsive");
        _gate.Wait();
        // Release ONLY in the finally, so every exit path (success, throw, timeout) releases exactly once.
        try
        {
            var work = Task.Run(() =>
            {
                // Cross-process gate: acquired and released INSIDE the caller's bounded
                // Task.WaitAny envelope, never after it.
                using var gate = _lock.Value.Acquire();
                // Parse-strict initial read: a corrupt blob fails before save.
                var map = ReadForWriteRaw();
                change(map);
                try
                {
                    // Deleting the last entry removes the item entirely rather than storing "{}".
                    if (map.Count == 0) _native.Clear();
                    else _native.Store(JsonSerializer.Serialize(map, SecretMapJson.Default.DictionaryStringString));
                }
                catch (LibSecretNativeException e)
                {
                    throw new SecretStoreException(SchemaResource, "could not write secret store", e);
                }
            });
            // On timeout the worker keeps running and still holds the cross-process lock until its
            // native call returns; only this caller stops waiting.
            if (Task.WaitAny(new Task[] { work }, _deadline) != 0)
            {
                // Opening the circuit makes later reads return null and later writes refuse,
                // instead of each one waiting out the deadline again.
                _broken = true;
                _log(new TimeoutException(), $"secret service write exceeded {_deadline.TotalSeconds:0.#}s; circuit opened");
                throw new SecretStoreException(SchemaResource, "secret service timed out");
            }
            // Rethrows the worker's own exception (for example a typed refusal from the read or
            // write) rather than an AggregateException.
            work.GetAwaiter().GetResult();
        }
        finally { _gate.Release(); }
    }

    // Strict initial read for Mutate's read-modify-write: differs from Read() in NOT
    // collapsing a lookup or ParseBlob failure to null — a corrupt or unreadable store must
    // fail closed here, else Mutate would write-from-empty. Runs inside Mutate's deadline.
    private Dictionary<string, string> ReadForWriteRaw()
    {
        string? blob;
        // A failed/unrecoverable initial read must fail CLOSED — never substitute an empty
        // map and overwrite a store we could not read.
        try { blob = _native.Lookup(); }
        catch (LibSecretNativeException e) { throw new SecretStoreException(SchemaResource, "could not read secret store", e); }
        // The only path to an empty map is a lookup that returns no item without error.
        if (blob is not null) return ParseBlob(blob);
        return new Dictionary<string, string>(StringComparer.Ordinal);
    }

    private static Dictionary<string, string> ParseBlob(string blob)
    {
        try
        {
            var map = JsonSerializer.Deserialize(blob, SecretMapJson.Default.DictionaryStringString);
            // The JSON literal null counts as corrupt here, while the Windows store reads it as
            // empty.
            return map is null
                ? throw new SecretStoreException(SchemaResource, "secret store blob is null")
                : new Dictionary<string, string>(map, StringComparer.Ordinal);
        }
        catch (JsonException e) { throw new SecretStoreException(SchemaResource, "secret store is corrupt", e); }
    }

    private T Bounded<T>(Func<T> nativeOp, T onTimeout)
    {
        // An open circuit skips the native call entirely and returns the timeout value at once.
        if (_broken) return onTimeout;
        // Runs on the thread pool so that a hung D-Bus call can be abandoned after the deadline
        // instead of blocking the caller.
        var work = Task.Run(nativeOp);
        if (Task.WaitAny(new Task[] { work }, _deadline) == 0)
            return work.GetAwaiter().GetResult();
        // Deadline expired: open the circuit. The in-flight thread is abandoned.
        _broken = true;
        _log(new TimeoutException(), $"secret service call exceeded {_deadline.TotalSeconds:0.#}s; circuit opened");
        return onTimeout;
    }
}
