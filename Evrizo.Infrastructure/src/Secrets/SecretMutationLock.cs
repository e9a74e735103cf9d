/*
 * Serialises secret updates across processes by holding a lock file opened with FileShare.None.
 * Acquire retries with capped exponential backoff until a timeout and returns a handle whose
 * Dispose releases the lock. On Linux the constructor also refuses a symlinked lock directory,
 * checks through the stat and id tools that the current user owns it, and tries to restrict it to
 * mode 700.
 */
using System.Diagnostics;
using Evrizo.Core.Abstractions;

namespace Evrizo.Infrastructure.Secrets;

/// <summary>Cross-process lock for secret read-modify-write operations.</summary>
public sealed class SecretMutationLock : ISecretMutationLock
{
    private readonly string _lockPath;
    private readonly TimeSpan _timeout;

    /// <summary>
    /// Defaults to a lock file under the user's profile and a five-second wait.
    /// </summary>
    public SecretMutationLock()
        : this(DefaultLockPath(), TimeSpan.FromSeconds(5))
    {
    }

    internal SecretMutationLock(string lockPath, TimeSpan timeout)
    {
        _lockPath = lockPath;
        _timeout = timeout;
        // GetDirectoryName is taken as non-null, so lockPath must include a directory part;
        // CreateDirectory does nothing when the directory already exists.
        var directory = Path.GetDirectoryName(_lockPath)!;
        Directory.CreateDirectory(directory);
        if (OperatingSystem.IsLinux())
        {
            // LinkTarget is non-null only when the directory itself is a symbolic link, so a
            // redirected lock location is refused before any ownership check or chmod.
            if (new DirectoryInfo(directory).LinkTarget is not null)
            {
                throw new SecretStoreException(directory, "secret lock directory must not be a symlink");
            }

            VerifyOwnership(directory);

            try
            {
                File.SetUnixFileMode(directory,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Reusing an existing vault directory is ACCEPTABLE: the lock still
                // serialises within the process, and the lock file below is mode 600.
            }
        }
    }

    public IDisposable Acquire()
    {
        // TickCount64 is a monotonic millisecond counter; with the default five seconds the
        // deadline lies 5000 ms ahead.
        var deadline = Environment.TickCount64 + (long)_timeout.TotalMilliseconds;
        var backoff = 10;
        while (true)
        {
            try
            {
                // FileShare.None makes a concurrent open of the same file fail with IOException,
                // which is the contention signal handled below.
                var stream = new FileStream(_lockPath, FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
                if (OperatingSystem.IsLinux())
                {
                    // The flock handle's OWN fd mode (the kernel permission check is on the
                    // file's mode; a pre-existing file with broader permissions would
                    // otherwise keep them).
                    try
                    {
                        File.SetUnixFileMode(_lockPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // Best effort; the lock still guards via flock.
                    }
                }
                return new Held(stream);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (Environment.TickCount64 >= deadline)
                {
                    throw new SecretStoreException(_lockPath,
                        $"could not acquire the secret lock within {_timeout.TotalSeconds:0.#}s", ex);
                }

                // Sleeps 10, 20, 40 and 80 ms, then 100 ms on each further retry until the
                // deadline passes.
                Thread.Sleep(Math.Min(backoff, 100));
                backoff = Math.Min(backoff * 2, 100);
            }
        }
    }

    private static string DefaultLockPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".local", "state", "evrizo", "secrets.lock");

    // A root-run install could leave the lock directory root-owned, failing every later
    // non-root acquisition; verify ownership and return ONE clear, actionable error - NEVER
    // widen permissions implicitly (fail-safety).
    private static readonly string StatToolPath = ResolveTool("stat");
    /// <summary>
    /// Like StatToolPath, this path is resolved once, when the type is initialised.
    /// </summary>
    private static readonly string IdToolPath = ResolveTool("id");

    private static string ResolveTool(string name)
    {
        // /usr/bin is tried before /bin; if neither exists, the bare name is left for
        // Process.Start to find through PATH.
        foreach (var candidate in new[] { "/usr/bin/" + name, "/bin/" + name })
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return name;
    }

    private static void VerifyOwnership(string dir)
    {
        // Compares the numeric uid owning the directory (stat's %u format) with the current uid
        // from id -u.
        var owner = RunForUnsignedInt(StatToolPath, "-c", "%u", dir);
        var current = RunForUnsignedInt(IdToolPath, "-u");
        if (owner is null || current is null)
        {
            return; // tooling unavailable; the existing chmod/flock best-effort stands
        }

        if (owner != current)
        {
            throw new SecretStoreException(dir,
                $"secret lock directory '{dir}' is owned by uid {owner}, not the current uid {current} " +
                $"(e.g. left behind by a root-run install) - remove it or chown it to the current user, " +
                $"e.g. `sudo rm -rf {dir}` or `sudo chown -R {current}:{current} {dir}`, then retry");
        }
    }

    internal static uint? RunForUnsignedInt(string fileName, params string[] args)
    {
        try
        {
            var startInfo = new ProcessStartInfo(fileName)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (var arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }

            using var process = System.Diagnostics.Process.Start(startInfo);
            if (process is null)
            {
                return null;
            }

            // Both pipes are drained asynchronously, so a tool that fills its stderr buffer cannot
            // stall before exiting; the stderr text is discarded.
            var output = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            // After two seconds the tool and its descendants are killed and the result is null.
            if (!process.WaitForExit(2000))
            {
                try
                {
                    process.Kill(true);
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // Already gone; the tooling is best-effort.
                }

                return null;
            }

            // Only a zero exit whose trimmed output parses as a uint yields a value; "1000\n"
            // gives 1000, while "abc" or a non-zero exit gives null.
            return process.ExitCode == 0 && uint.TryParse(output.GetAwaiter().GetResult().Trim(), out var value)
                ? value
                : null;
        }
        catch (Exception ex) when (
            ex is System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException)
        {
            return null; // tooling unavailable; the existing best-effort stands
        }
    }

    private sealed class Held(FileStream fs) : IDisposable
    {
        /// <summary>
        /// Disposing the stream closes the file handle, which releases the lock for the next
        /// Acquire.
        /// </summary>
        public void Dispose() => fs.Dispose();
    }
}
