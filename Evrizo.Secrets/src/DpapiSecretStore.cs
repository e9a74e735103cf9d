using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;

namespace Evrizo.Secrets;

/// <summary>
/// Windows secret store: a single name→secret JSON map in a DPAPI-protected file.
///
/// DPAPI's CryptProtectData derives its key from the user's credentials under
/// CurrentUser scope, so the encrypted file is only readable by the same user on the
/// same machine — there is no key to manage or leak, and a file copied to another
/// account or machine fails to decrypt instead of leaking.
///
/// Whole-map read-modify-write under a lock: secret volumes are tiny (a handful of
/// entries), so there is no value in per-entry files. Writes go through a temp file and
/// an atomic move so a crash mid-write can never leave a truncated store. A missing
/// store is empty, not an error.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiSecretStore : IPlatformSecretStore
{
    // Domain-separation label for CryptProtectData. Not a key — DPAPI already binds the
    // blob to the current user/machine — but it keeps these blobs unreadable outside
    // this secret store even under the same account.
    private static readonly byte[] AppEntropy = "Evrizo.SecretStore.v1"u8.ToArray();

    /// <summary>
    /// Holds the whole map; every operation reloads it from disk, so nothing is cached between
    /// calls.
    /// </summary>
    private readonly string _path;
    private readonly object _gate = new();

    public DpapiSecretStore(string path)
    {
        _path = path;
    }

    /// <summary>
    /// Returns null both for an absent name and for a missing store; an unreadable or undecryptable
    /// store throws instead.
    /// </summary>
    public string? Resolve(string name)
    {
        lock (_gate)
        {
            return Load().GetValueOrDefault(name);
        }
    }

    public IReadOnlyList<string> List()
    {
        lock (_gate)
        {
            // Ordinal sort gives a culture-independent, stable order for the names.
            return Load().Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray();
        }
    }

    public void Store(string name, string secret)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("secret name must be non-empty", nameof(name));
        lock (_gate)
        {
            var map = Load();
            // The indexer overwrites an existing entry with the same name instead of throwing on a
            // duplicate.
            map[name] = secret;
            Save(map);
        }
    }

    public bool Delete(string name)
    {
        lock (_gate)
        {
            var map = Load();
            // An absent name writes nothing and returns false, so deleting a missing entry leaves
            // the file untouched.
            if (!map.Remove(name)) return false;
            Save(map);
            return true;
        }
    }

    private Dictionary<string, string> Load()
    {
        byte[] cipher;
        try
        {
            cipher = File.ReadAllBytes(_path);
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            // Fresh/missing store is empty, not an error: Resolve must return null,
            // List must return [], and a first Store/Delete must proceed from a blank
            // map — so a missing store is empty, not an error.
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Present but unreadable (sharing violation, permissions): Resolve must NOT
            // collapse this into "" (absent) — that would let a resolver write a colliding
            // secret that this still-existing store then defeats.
            throw new SecretStoreException(_path, $"could not read secret store: {_path}", e);
        }

        // An empty file holds no DPAPI blob, so it is read as an empty map rather than passed to
        // Unprotect, which would reject it as corrupt.
        if (cipher.Length == 0) return new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            // The same entropy bytes must be given here as in Save; a blob protected with other
            // entropy fails with CryptographicException and surfaces as corrupt.
            var clear = ProtectedData.Unprotect(cipher, AppEntropy, DataProtectionScope.CurrentUser);
            var doc = JsonSerializer.Deserialize(clear, SecretMapJson.Default.DictionaryStringString);
            // A JSON literal null deserializes to null and is read as empty; the copy re-keys the
            // map with ordinal comparison, since the deserialized dictionary uses the default
            // comparer.
            return doc is null ? new Dictionary<string, string>(StringComparer.Ordinal) : new Dictionary<string, string>(doc, StringComparer.Ordinal);
        }
        catch (Exception e) when (e is CryptographicException or JsonException)
        {
            // A store that exists but fails to decrypt/parse: typed, so a resolver can
            // refuse to treat the secret as absent (which would let it write a colliding
            // value this still-existing store then defeats).
            throw new SecretStoreException(_path,
                $"secret store is corrupt or was encrypted under a different user/machine: {_path}", e);
        }
    }

    private void Save(Dictionary<string, string> map)
    {
        // The map is serialized and encrypted before any file is touched, so a serialization or
        // DPAPI failure leaves the existing store as it was.
        var clear = JsonSerializer.SerializeToUtf8Bytes(map, SecretMapJson.Default.DictionaryStringString);
        var cipher = ProtectedData.Protect(clear, AppEntropy, DataProtectionScope.CurrentUser);

        // Temp file + atomic move: a crash mid-write must never leave a truncated store
        // that reads back as empty. Unique per call and cleaned up on failure so a crash
        // (or a second process) can't strand a half-written file that outlives the move.
        var temp = $"{_path}.{Guid.NewGuid():N}.tmp";
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllBytes(temp, cipher);
            // The overwriting move replaces the store in one step; readers see either the old file
            // or the new one.
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            DeleteTempBestEffort(temp);
            // Write-side counterpart to the Load catches: an unwritable store (disk full,
            // permissions) must surface as the typed refusal. Store/Delete are additive
            // and must never overwrite-from-empty.
            throw new SecretStoreException(_path, $"could not write secret store: {_path}", e);
        }
    }

    // Best-effort cleanup of a half-written temp: a per-call orphan must not outlive the
    // move, and a failed cleanup must not mask the original (typed) write failure.
    private static void DeleteTempBestEffort(string temp)
    {
        try
        {
            // The existence check keeps a failure before the temp was created from turning into a
            // second exception.
            if (File.Exists(temp)) File.Delete(temp);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    // Async forwarders over the synchronous store.
    public Task<string?> ResolveAsync(string name, CancellationToken ct) => Task.FromResult(Resolve(name));
    /// <summary>
    /// Runs synchronously on the caller's thread; the token is not observed.
    /// </summary>
    public Task StoreAsync(string name, string secret, CancellationToken ct) { Store(name, secret); return Task.CompletedTask; }
    public Task<bool> DeleteAsync(string name, CancellationToken ct) => Task.FromResult(Delete(name));
    public Task<IReadOnlyList<string>> ListAsync(CancellationToken ct) => Task.FromResult(List());
}
