using Evrizo.Secrets;
using Xunit;

namespace Evrizo.Tests.Secrets;

/// <summary>Runs against the session's real secret service; ./test.sh provides one.</summary>
public class PlatformSecretStoreTests
{
    /// <summary>
    /// The store reports errors through this callback instead of throwing, so every test ends by
    /// asserting that none occurred.
    /// </summary>
    private readonly List<string> failures = [];

    private IPlatformSecretStore Open()
    {
        // On other systems the test is skipped, not failed.
        Assert.SkipUnless(OperatingSystem.IsLinux(), "The secret service store is the Linux one.");
        return PlatformSecretStore.Create((error, message) => failures.Add($"{message}: {error.Message}"));
    }

    [Fact]
    public void StoresReadsListsAndDeletesASecret()
    {
        var store = Open();
        var name = "evrizo-test-" + Guid.NewGuid().ToString("N");
        store.Store(name, "s3cret");
        try
        {
            Assert.Equal("s3cret", store.Resolve(name));
            Assert.Contains(name, store.List());
        }
        finally
        {
            // Delete must report true for a secret that exists. Resolve and List below then must
            // no longer see it.
            Assert.True(store.Delete(name));
        }
        Assert.Null(store.Resolve(name));
        Assert.DoesNotContain(name, store.List());
        Assert.Empty(failures);
    }

    [Fact]
    public void MissingSecretResolvesToNullAndDeletesNothing()
    {
        var store = Open();
        var name = "evrizo-missing-" + Guid.NewGuid().ToString("N");
        Assert.Null(store.Resolve(name));
        Assert.False(store.Delete(name));
        Assert.Empty(failures);
    }
}
