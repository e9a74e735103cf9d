/*
 * Couples the settings' autostart and stop-on-exit flags to a real login registration.
 * DesktopPolicy.Configure calls IAutostart only when the autostart flag changes, then stores both
 * flags. Autostart registers per platform: a JSON file under the root in isolated mode, a Run
 * registry value for the current user on Windows, a LaunchAgents plist on macOS, and an XDG
 * autostart .desktop file elsewhere. Registration reads back from the same places and returns an
 * empty string when nothing is registered. Every registration starts the executable built from the
 * bundle directory with --background.
 */
using System;
using System.IO;
using Evrizo.Shared.Ade;
using Microsoft.Win32;

namespace Evrizo.Ade;

/// <summary>Window close policy and autostart coupling.</summary>
public sealed class DesktopPolicy
{
    private readonly WorkspaceTabs settings;
    private readonly IAutostart autostart;

    public DesktopPolicy(WorkspaceTabs settings, IAutostart autostart)
    {
        this.settings = settings;
        this.autostart = autostart;
    }

    /// <summary>Whether the host stops on exit.</summary>
    public bool StopOnExit => settings.StopOnExit;

    /// <summary>
    /// Returns Minimize when no tray is available and Hide when one is.
    /// </summary>
    public CloseAction OnClose(bool trayAvailable) => !trayAvailable
        ? CloseAction.Minimize
        : CloseAction.Hide;

    public void Configure(bool enabled, bool stop)
    {
        // Set runs only when the stored value differs; if it throws, neither flag is saved, so
        // settings keep matching the registration.
        if (enabled != settings.Autostart) autostart.Set(enabled);
        settings.Autostart = enabled;
        settings.StopOnExit = stop;
    }
}

/// <summary>User-scoped login registration through the platform's native mechanism and a test file when isolated.</summary>
internal sealed class Autostart : IAutostart
{
    private readonly string bundle;
    private readonly Evrizo.Infrastructure.Local.AdePaths paths;

    public Autostart(string bundle, Evrizo.Infrastructure.Local.AdePaths paths)
    {
        this.bundle = bundle;
        this.paths = paths;
    }

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private static string MacFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "LaunchAgents", "com.evrizo.ade.plist");

    private static string LinuxFile()
    {
        // An empty XDG_CONFIG_HOME counts as unset and falls back to ~/.config.
        string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } configured
            ? configured
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
        return Path.Combine(config, "autostart", "evrizo-ade.desktop");
    }

    /// <summary>Actual login registration, independent of ADE configuration state.</summary>
    internal static string Registration(Evrizo.Infrastructure.Local.AdePaths paths)
    {
        // In isolated mode, a missing file or a disabled entry yields "", and an unreadable file
        // throws IOException.
        if (paths.Isolated)
        {
            string test = Path.Combine(paths.Root, "test-autostart.json");
            if (!File.Exists(test)) return "";
            TestRegistration registration = Evrizo.Infrastructure.Local.AtomicJsonFile.TryRead<TestRegistration>(test)
                ?? throw new IOException(AdeText.Get("CouldNotReadTheAutostartEntry"));
            return registration.Enabled ? registration.Exe : "";
        }
        if (OperatingSystem.IsWindows())
        {
            using RegistryKey? key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
            // On Windows the result is the stored command line, quotes and --background included.
            return key?.GetValue("Evrizo ADE") as string ?? "";
        }
        // On macOS and Linux the whole file text is returned, so any non-empty result means
        // registered, not a bare path.
        try { return File.ReadAllText(OperatingSystem.IsMacOS() ? MacFile : LinuxFile()); }
        catch (FileNotFoundException) { return ""; }
        catch (DirectoryNotFoundException) { return ""; }
    }

    public void Set(bool enabled)
    {
        string exe = Path.Combine(bundle, Evrizo.Infrastructure.Local.AdePaths.Binary("Evrizo.Ade"));
        if (paths.Isolated)
        {
            // Isolated mode records both states, not a deletion, which is why Registration checks
            // Enabled.
            Evrizo.Infrastructure.Local.AtomicJsonFile.Write(Path.Combine(paths.Root, "test-autostart.json"), new TestRegistration(enabled, exe));
            return;
        }
        if (OperatingSystem.IsWindows()) Windows(exe, enabled);
        else if (OperatingSystem.IsMacOS())
            Write(MacFile, enabled, new System.Xml.Linq.XDocument(
                new System.Xml.Linq.XElement("plist", new System.Xml.Linq.XAttribute("version", "1.0"),
                new System.Xml.Linq.XElement("dict",
                new System.Xml.Linq.XElement("key", "Label"), new System.Xml.Linq.XElement("string", "com.evrizo.ade"),
                new System.Xml.Linq.XElement("key", "ProgramArguments"), new System.Xml.Linq.XElement("array",
                    new System.Xml.Linq.XElement("string", exe), new System.Xml.Linq.XElement("string", "--background")),
                new System.Xml.Linq.XElement("key", "RunAtLoad"), new System.Xml.Linq.XElement("true")))).ToString());
        else
        {
            // Reserved characters inside the quoted Exec argument are escaped once for the argument and once
            // more for the entry's string value; "%" is doubled because it starts a field code.
            string exec = exe
                .Replace(@"\", @"\\\\")
                .Replace("\"", @"\\""")
                .Replace("$", @"\\$")
                .Replace("`", @"\\`")
                .Replace("%", "%%");
            // Example: the path /opt/a$b becomes Exec="/opt/a\\$b" --background.
            Write(LinuxFile(), enabled, "[Desktop Entry]\nType=Application\nName=Evrizo ADE\nExec=\"" + exec + "\" --background\nTerminal=false\n");
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void Windows(string exe, bool enabled)
    {
        // The 260-character limit is checked only when enabling, so disabling always goes through.
        string command = "\"" + exe + "\" --background";
        if (enabled && command.Length > 260)
            throw new IOException(AdeText.Get("AutostartPathTooLong"));
        using RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey)!;
        // Passing false to DeleteValue means a missing value is not an error.
        if (enabled) key.SetValue("Evrizo ADE", command);
        else key.DeleteValue("Evrizo ADE", false);
    }

    private static void Write(string path, bool enabled, string text)
    {
        if (!enabled) { File.Delete(path); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing a .tmp file and then moving it over the target means readers see either the old
        // file or the complete new one.
        File.WriteAllText(path + ".tmp", text);
        File.Move(path + ".tmp", path, true);
    }

    /// <summary>
    /// Serialized to test-autostart.json; Exe is what Registration returns when Enabled is true.
    /// </summary>
    private sealed record TestRegistration(bool Enabled, string Exe);
}
