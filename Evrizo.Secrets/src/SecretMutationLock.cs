using System.Diagnostics;

namespace Evrizo.Secrets;

// Serialises secret store mutations across processes. Two `evrizo secrets set/delete`
// runs interleaving a read-modify-write could drop names or keep rows another caller
// wanted deleted. The OS releases the lock when the process dies, so a crashed holder
// can never wedge later runs.
public sealed class SecretMutationLock : ISecretMutationLock
{
    // /usr/bin/stat and /usr/bin/id were modern-coreutils-only paths; older
    // distributions (RHEL 7/8, Alpine, BusyBox) ship stat/id at their older
    // absolute paths - resolve once at type initialisation so the ownership probe
    // doesn't throw Win32Exception there and silently disable the check.
    private static readonly string StatToolPath = ResolveTool("stat");
    private static readonly string IdToolPath = ResolveTool("id");

    private readonly string _lockPath;
    private readonly TimeSpan _timeout;

    public SecretMutationLock()
        : this(DefaultLockPath(), TimeSpan.FromSeconds(5)) { }

    internal SecretMutationLock(string lockPath, TimeSpan timeout)
    {
        _lockPath = lockPath;
        _timeout = timeout;
        var dir = Path.GetDirectoryName(_lockPath)!;
        Directory.CreateDirectory(dir);
        if (OperatingSystem.IsLinux())
        {
            // Refusing a symlinked directory keeps the ownership check and chmod on the real
            // directory rather than a link's target.
            if (new DirectoryInfo(dir).LinkTarget is not null)
                throw new SecretStoreException(dir, "secret lock directory must not be a symlink");
            VerifyOwnership(dir);
            // Best-effort tighten: an existing pre-0o700 ancestor dir isn't ours to chmod.
            try
            {
                File.SetUnixFileMode(dir,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Best-effort tighten.
            }
        }
    }

    public IDisposable Acquire()
    {
        // TickCount64 is monotonic, so a wall-clock change cannot stretch or cut the wait; e.g. a
        // 5s timeout sets the deadline 5000 ms ahead.
        var deadline = Environment.TickCount64 + (long)_timeout.TotalMilliseconds;
        var delayMs = 10;
        while (true)
        {
            try
            {
                // FileShare.None is the lock itself: a second open fails with IOException until
                // the holder's stream is closed, and the retry loop treats that as contention.
                var fs = new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                    FileShare.None);
                if (OperatingSystem.IsLinux())
                {
                    try
                    {
                        // Runs after the open so the file exists; 0600 keeps other users from
                        // opening and holding it.
                        File.SetUnixFileMode(_lockPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // Best-effort tighten.
                    }
                }
                return new Held(fs);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The deadline is checked only after a failed open, so at least one attempt is
                // always made, even with a zero timeout.
                if (Environment.TickCount64 >= deadline)
                    throw new SecretStoreException(_lockPath,
                        $"could not acquire the secret lock within {_timeout.TotalSeconds:0.#}s", ex);
                // Backoff doubles from 10 ms and caps at 100 ms: sleeps of 10, 20, 40, 80, then
                // 100 ms until the deadline.
                Thread.Sleep(Math.Min(delayMs, 100));
                delayMs = Math.Min(delayMs * 2, 100);
            }
        }
    }

    private static string DefaultLockPath()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(home, ".local", "state", "evrizo", "secrets.lock");
    }

    // $HOME on Linux may be on a network mount where uid/gid don't map directly
    // (idmapped NFSv4, AD/LDAP-backed homes). Skip silently when stat/id are
    // unavailable - the check is an early warning, not a security boundary,
    // and the alternative is to refuse to open the store on a working system.
    // Resolve a core binary by absolute path: /usr/bin (modern coreutils on
    // RHEL 8/9/10, Fedora, Debian 13, Ubuntu 24.04+, Arch, Alpine with
    // coreutils) or /bin (older layout) - ProcessStartInfo throws Win32Exception
    // for relative names, silently disabling the ownership check.
    private static string ResolveTool(string name)
    {
        foreach (var candidate in new[] { $"/usr/bin/{name}", $"/bin/{name}" })
            if (File.Exists(candidate)) return candidate;
        // Falls back to the bare name when neither path exists; starting it may then fail, and
        // RunForUnsignedInt turns that into null.
        return name;
    }

    private static void VerifyOwnership(string dir)
    {
        var fileUid = RunForUnsignedInt(StatToolPath, "-c", "%u", dir);
        var currentUid = RunForUnsignedInt(IdToolPath, "-u");
        // An unknown uid on either side skips the check rather than failing the constructor.
        if (fileUid is null || currentUid is null) return;
        if (fileUid != currentUid)
            throw new SecretStoreException(dir,
                $"secret lock directory '{dir}' is owned by uid {fileUid}, not the current uid {currentUid} " +
                $"(e.g. left behind by a root-run install) - remove it or chown it to the current user, " +
                $"e.g. `sudo rm -rf {dir}` or `sudo chown -R {currentUid}:{currentUid} {dir}`, then retry");
    }

    internal static uint? RunForUnsignedInt(string fileName, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(fileName)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p is null) return null;
            // Drain stdout async while bounding execution: WaitForExit(int) alone
            // doesn't drain pipes, so a child writing more than the pipe buffer
            // or hanging (flaky automount, MAC-policy stall) would wedge the
            // lock's construction. 2s is plenty for stat/id - they read file
            // metadata, do nothing else.
            var stdoutTask = p.StandardOutput.ReadToEndAsync();
            // Stderr is drained too, so a child that fills the stderr pipe cannot block before
            // exiting.
            _ = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(2000))
            {
                try { p.Kill(entireProcessTree: true); }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // Best-effort kill on a process that outran the deadline.
                }
                // A timed-out child yields null, which the ownership check treats as unknown.
                return null;
            }
            var output = stdoutTask.GetAwaiter().GetResult();
            // Non-zero exit or output that is not a plain unsigned integer both yield null.
            return p.ExitCode == 0 && uint.TryParse(output.Trim(), out var v) ? v : null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Owns the stream; disposing it closes the handle and so releases the lock.
    /// </summary>
    private sealed class Held(FileStream fs) : IDisposable
    {
        public void Dispose() => fs.Dispose();
    }
}
