/*
 * Picks the secret store for the running operating system, checking Windows, then Linux, then
 * macOS, and falls back to NullSecretStore anywhere else. The log callback reaches only the Linux
 * store.
 */
using System.Runtime.Versioning;

using Evrizo.Core.Abstractions;

namespace Evrizo.Infrastructure.Secrets;

public static class PlatformSecretStore
{
    public static IPlatformSecretStore Create(Action<Exception, string> log)
    {
        if (OperatingSystem.IsWindows())
            return new DpapiSecretStore(WindowsStorePath());
        if (OperatingSystem.IsLinux())
            return new LibSecretStore(log);
        if (OperatingSystem.IsMacOS())
            return new MacKeychainSecretStore();
        return new NullSecretStore();
    }

    /// <summary>
    /// Windows secrets live in the user's roaming application data folder, under
    /// Evrizo\secrets.dat.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string WindowsStorePath()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Evrizo", "secrets.dat");
}
