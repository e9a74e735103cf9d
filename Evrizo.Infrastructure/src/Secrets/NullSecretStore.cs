/*
 * Fallback store for platforms without a supported secret store. Reads behave as an empty store,
 * with Resolve giving null and List an empty list. Store and Delete, sync or async, throw
 * PlatformNotSupportedException.
 */
using Evrizo.Core.Abstractions;

namespace Evrizo.Infrastructure.Secrets;

public sealed class NullSecretStore : IPlatformSecretStore
{
    private const string Unsupported = "no OS secret store available on this platform";

    public string? Resolve(string name) => null;
    public IReadOnlyList<string> List() => [];
    public void Store(string name, string secret)
        => throw new PlatformNotSupportedException(Unsupported);
    public bool Delete(string name)
        => throw new PlatformNotSupportedException(Unsupported);
    public Task<string?> ResolveAsync(string name, CancellationToken ct)
        => Task.FromResult<string?>(null);
    /// <summary>
    /// The async Store and Delete throw synchronously from the call itself rather than returning a
    /// faulted task.
    /// </summary>
    public Task StoreAsync(string name, string secret, CancellationToken ct)
        => throw new PlatformNotSupportedException(Unsupported);
    public Task<bool> DeleteAsync(string name, CancellationToken ct)
        => throw new PlatformNotSupportedException(Unsupported);
    public Task<IReadOnlyList<string>> ListAsync(CancellationToken ct)
        => Task.FromResult<IReadOnlyList<string>>([]);
}
