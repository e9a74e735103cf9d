using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evrizo.Secrets;

/// <summary>
/// Platform selection for secret stores.
/// </summary>
public static class PlatformSecretStore
{
    /// <summary>
    /// The default store for this platform: a DPAPI file store on Windows,
    /// the secret service on Linux, the Keychain on macOS, and the
    /// fail-closed store elsewhere. <paramref name="log"/> is handed to the
    /// Linux backend.
    /// </summary>
    public static IPlatformSecretStore Create(Action<Exception, string>? log)
    {
        if (OperatingSystem.IsWindows())
        {
            // On Windows the path is always under the roaming application-data folder.
            return new DpapiSecretStore(WindowsStorePath());
        }
        if (OperatingSystem.IsLinux())
        {
            // The shared log callback is passed only here; the Windows and macOS stores take none.
            return new LibSecretStore(log);
        }
        if (OperatingSystem.IsMacOS())
        {
            return new MacKeychainSecretStore();
        }
        return new NullSecretStore();
    }

    /// <summary>
    /// A DPAPI store over an explicit file path on Windows; null elsewhere.
    /// </summary>
    public static IPlatformSecretStore? OpenFile(string path) =>
        OperatingSystem.IsWindows() ? new DpapiSecretStore(path) : null;

    /// <summary>
    /// The OS user's own secret store for <paramref name="scope"/>, separate
    /// from <see cref="Create"/>: on macOS generic-password items under the
    /// service <c>com.evrizo.&lt;scope&gt;</c>, on Linux a secret-service store
    /// for the scope. Null on other platforms, or when the Linux client
    /// library is not available.
    /// </summary>
    public static IPlatformSecretStore? OpenUser(string scope, Action<Exception, string>? log)
    {
        if (OperatingSystem.IsMacOS())
        {
            // The scope is joined as given with no check, so it is part of the Keychain service
            // string.
            return new MacKeychainSecretStore("com.evrizo." + scope);
        }
        if (!OperatingSystem.IsLinux())
        {
            return null;
        }
        var native = new LibSecretNative(scope);
        // Checked before the store is built, so OpenUser returns null instead of a store whose
        // calls would fail.
        if (!native.Available)
        {
            return null;
        }
        return new LibSecretStore(
            native,
            () => new SecretMutationLock(),
            log,
            TimeSpan.FromSeconds(5));
    }

    private static string WindowsStorePath()
    {
        string appData = Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData);
        return Path.Combine(appData, "Evrizo", "secrets.dat");
    }
}
