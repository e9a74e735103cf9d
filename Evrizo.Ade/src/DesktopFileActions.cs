using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Avalonia.Platform.Storage;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade;

/// <summary>
/// Desktop shell actions for a file shown by ADE's diagnostics.
/// Windows has a select-in-folder contract, macOS selects in Finder, and Linux uses FileManager1 before
/// falling back to Avalonia's launcher.
/// </summary>
sealed class DesktopFileActions(ILauncher launcher)
{
    /// <summary>
    /// Throws FileNotFoundException for a missing file, and IOException when the launcher reports
    /// failure.
    /// </summary>
    internal async Task RunAsync(string path)
    {
        FileInfo file = ExistingFile(path);
        if (!await launcher.LaunchFileInfoAsync(file))
            throw new IOException(AdeText.Get("TheSystemCouldNotLaunchThe"));
    }

    internal async Task RevealAsync(string path)
    {
        FileInfo file = ExistingFile(path);
        if (OperatingSystem.IsWindows())
        {
            // explorer.exe specifically, never the resolved default verb: another handler may have no /select switch.
            var explorer = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"))
            {
                // The comma form is parsed by Explorer itself, so the quoted path goes into the
                // raw argument string.
                Arguments = $"/select,\"{file.FullName}\"",
                UseShellExecute = false,
            };

            // Explorer is neither awaited nor checked, so a failure there is not reported.
            using var _ = Process.Start(explorer);
        }
        else if (OperatingSystem.IsMacOS())
        {
            var reveal = new ProcessStartInfo("/usr/bin/open");
            reveal.ArgumentList.Add("-R");
            // ArgumentList passes the path as one argument, so spaces need no quoting.
            reveal.ArgumentList.Add(file.FullName);

            using var _ = Process.Start(reveal);
        }
        else if (!await ShowInLinuxFileManagerAsync(file) && !await launcher.LaunchDirectoryInfoAsync(file.Directory!))
            throw new IOException(AdeText.Get("CouldNotOpenTheFileS"));
    }

    static FileInfo ExistingFile(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException(AdeText.Get("FileNotFound"), path);
        return new FileInfo(path);
    }

    static async Task<bool> ShowInLinuxFileManagerAsync(FileInfo file)
    {
        // Commas separate items in dbus-send's array syntax, so they are escaped.
        string uri = new Uri(file.FullName).AbsoluteUri.Replace(",", "%2C");

        // ShowItems takes a URI array and a startup id, here empty. With --print-reply, an error
        // reply gives a nonzero exit.
        var start = new ProcessStartInfo("dbus-send")
        {
            ArgumentList =
            {
                "--session", "--print-reply", "--reply-timeout=3000",
                "--dest=org.freedesktop.FileManager1", "/org/freedesktop/FileManager1",
                "org.freedesktop.FileManager1.ShowItems",
                $"array:string:{uri}", "string:",
            },
        };

        try
        {
            using var process = Process.Start(start)!;
            // The reply timeout bounds this wait to about three seconds when no file manager
            // answers.
            await process.WaitForExitAsync(default);
            return process.ExitCode is 0;
        }
        catch (Win32Exception) // dbus-send not available.
        {
            return false;
        }
    }
}
