namespace Evrizo.Secrets;

/// <summary>
/// The explicit fail-closed store for platforms without a secure backend:
/// Resolve/List report nothing, Store/Delete throw NotSupported rather than
/// degrading to plaintext.
/// </summary>
public sealed class NullSecretStore : IPlatformSecretStore
{
    private const string Unsupported = "no OS secret store available on this platform";

    public string? Resolve(string name) => null;

    public IReadOnlyList<string> List() => Array.Empty<string>();

    /// <summary>
    /// Writes fail instead of falling back to a store that would keep the secret unprotected.
    /// </summary>
    public void Store(string name, string secret) =>
        throw new PlatformNotSupportedException(Unsupported);

    public bool Delete(string name) =>
        throw new PlatformNotSupportedException(Unsupported);

    /// <summary>
    /// Reads never throw, so callers see the same result as a missing secret.
    /// </summary>
    public Task<string?> ResolveAsync(string name, CancellationToken ct) =>
        Task.FromResult<string?>(null);

    /// <summary>
    /// Throws synchronously rather than returning a faulted task.
    /// </summary>
    public Task StoreAsync(string name, string secret, CancellationToken ct) =>
        throw new PlatformNotSupportedException(Unsupported);

    public Task<bool> DeleteAsync(string name, CancellationToken ct) =>
        throw new PlatformNotSupportedException(Unsupported);

    public Task<IReadOnlyList<string>> ListAsync(CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
}
