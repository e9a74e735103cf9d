using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Evrizo.Core.Abstractions;
using Evrizo.Infrastructure.Process.Native;

namespace Evrizo.Infrastructure.Process;

/// <summary>
/// Starts a program that keeps running after its starter ends: no console or standard streams
/// shared with the starter, and out of the starter's job (Windows) or session (elsewhere).
/// </summary>
public static class DetachedProcessLauncher
{
    private const uint DetachedProcessFlag = 0x00000008;
    private const uint CreateNewProcessGroup = 0x00000200;
    private const uint CreateBreakawayFromJob = 0x01000000;
    private const int ErrorAccessDenied = 5;

    /// <summary>
    /// The shell that detaches on Unix. It exits 127 when the program cannot be found, otherwise
    /// starts it in the background with its streams on /dev/null, in a new session when setsid is
    /// available, prints its pid, and exits; the child is then adopted by init, so nothing waits
    /// on it here.
    /// </summary>
    private const string UnixScript =
        "command -v \"$0\" >/dev/null 2>&1 || exit 127\n" +
        "trap '' HUP\n" +
        "if command -v setsid >/dev/null 2>&1; then\n" +
        "  setsid \"$0\" \"$@\" </dev/null >/dev/null 2>&1 &\n" +
        "  echo \"$! 1\"\n" +
        "else\n" +
        "  \"$0\" \"$@\" </dev/null >/dev/null 2>&1 &\n" +
        "  echo \"$! 0\"\n" +
        "fi\n";

    /// <summary>Starts <paramref name="executable"/>; throws <see cref="ProcessStartException"/>
    /// when it cannot be started.</summary>
    public static DetachedProcess Start(string executable, IEnumerable<string> args, string workingDirectory)
    {
        var arguments = args.ToList();
        return OperatingSystem.IsWindows()
            ? StartWindows(executable, arguments, workingDirectory)
            : StartUnix(executable, arguments, workingDirectory);
    }

    private static DetachedProcess StartUnix(string executable, List<string> arguments, string workingDirectory)
    {
        var startInfo = new ProcessStartInfo("/bin/sh")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = workingDirectory,
        };
        startInfo.ArgumentList.Add("-c");
        startInfo.ArgumentList.Add(UnixScript);
        startInfo.ArgumentList.Add(executable);
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        try
        {
            using var shell = System.Diagnostics.Process.Start(startInfo)
                              ?? throw new InvalidOperationException("the shell did not start");
            shell.StandardInput.Close();
            var output = shell.StandardOutput.ReadToEnd();
            shell.WaitForExit();
            var parts = output.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (shell.ExitCode != 0 || parts.Length != 2
                || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var pid))
            {
                throw new FileNotFoundException(
                    shell.ExitCode == 127 ? "program not found" : "could not start the program", executable);
            }

            return new DetachedProcess(pid, parts[1] == "1");
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or InvalidOperationException)
        {
            throw new ProcessStartException(executable, ex);
        }
    }

    [SupportedOSPlatform("windows")]
    private static DetachedProcess StartWindows(string executable, List<string> arguments, string workingDirectory)
    {
        var commandLine = new StringBuilder(SystemProcessHost.CrtQuote(executable));
        foreach (var argument in arguments)
        {
            commandLine.Append(' ').Append(SystemProcessHost.CrtQuote(argument));
        }

        // Breaking away fails when the starter's job forbids it; the child then starts inside
        // that job and is reported as not isolated.
        if (TryCreate(commandLine.ToString(), workingDirectory, breakaway: true, out var pid, out var error))
        {
            return new DetachedProcess(pid, true);
        }

        if (error == ErrorAccessDenied
            && TryCreate(commandLine.ToString(), workingDirectory, breakaway: false, out pid, out error))
        {
            return new DetachedProcess(pid, false);
        }

        throw new ProcessStartException(executable, new Win32Exception(error));
    }

    [SupportedOSPlatform("windows")]
    private static bool TryCreate(string commandLine, string workingDirectory, bool breakaway, out int pid,
        out int error)
    {
        var flags = DetachedProcessFlag | CreateNewProcessGroup | (breakaway ? CreateBreakawayFromJob : 0);
        var startInfo = new STARTUPINFO { cb = (uint)Marshal.SizeOf<STARTUPINFO>() };
        if (!Kernel32.CreateProcess(null, new StringBuilder(commandLine, commandLine.Length + 1), IntPtr.Zero,
                IntPtr.Zero, bInheritHandles: false, flags, IntPtr.Zero, workingDirectory, in startInfo,
                out var information))
        {
            pid = 0;
            error = Marshal.GetLastPInvokeError();
            return false;
        }

        Kernel32.CloseHandle(information.hThread);
        Kernel32.CloseHandle(information.hProcess);
        pid = (int)information.dwProcessId;
        error = 0;
        return true;
    }
}
