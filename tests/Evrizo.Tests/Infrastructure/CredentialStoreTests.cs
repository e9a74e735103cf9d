using Evrizo.Core.Abstractions;
using Evrizo.Secrets;
using Xunit;

namespace Evrizo.Tests.Infrastructure;

public class CredentialStoreTests
{
    /// <summary>
    /// In-memory store over a dictionary. The async members finish synchronously and delegate to
    /// the sync ones, so both paths see the same map.
    /// </summary>
    private sealed class MapSecretStore(Dictionary<string, string> secrets) : IPlatformSecretStore
    {
        public string? Resolve(string name) => secrets.GetValueOrDefault(name);
        public void Store(string name, string secret) => secrets[name] = secret;
        public bool Delete(string name) => secrets.Remove(name);
        public IReadOnlyList<string> List() => [.. secrets.Keys];
        public Task<string?> ResolveAsync(string name, CancellationToken ct) => Task.FromResult(Resolve(name));
        public Task StoreAsync(string name, string secret, CancellationToken ct) { Store(name, secret); return Task.CompletedTask; }
        public Task<bool> DeleteAsync(string name, CancellationToken ct) => Task.FromResult(Delete(name));
        public Task<IReadOnlyList<string>> ListAsync(CancellationToken ct) => Task.FromResult(List());
    }

    [Fact]
    public void ResolvesFromTheEnvironmentFirstThenTheSecretStore()
    {
        // A random 8-hex suffix keeps the derived environment variable unique, so a variable left
        // in the process cannot shadow the stored value.
        var name = "test-" + Guid.NewGuid().ToString("N")[..8];
        var variable = CredentialStore.EnvVarName(name);
        var store = new CredentialStore(new MapSecretStore(new() { [name] = "stored" }));
        // The name is upper-cased and its hyphen becomes an underscore. For example,
        // "test-1a2b3c4d" becomes "EVRIZO_CREDENTIAL_TEST_1A2B3C4D".
        Assert.Equal("EVRIZO_CREDENTIAL_TEST_" + name[5..].ToUpperInvariant(), variable);

        Assert.Equal("stored", store.Resolve(name));
        Environment.SetEnvironmentVariable(variable, "from-env");
        try
        {
            Assert.Equal("from-env", store.Resolve(name));
        }
        finally
        {
            // Cleared in finally, because environment variables are process-wide and would leak
            // into other tests.
            Environment.SetEnvironmentVariable(variable, null);
        }
    }

    [Fact]
    public void AnUnknownNameIsNotFound()
    {
        var store = new CredentialStore(new MapSecretStore([]));
        // With a fresh Guid, neither the empty map nor any environment variable can match.
        Assert.Throws<CredentialNotFoundException>(() => store.Resolve("nowhere-" + Guid.NewGuid().ToString("N")));
    }
}
