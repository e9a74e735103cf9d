/*
 * Controls a macOS child that was spawned stopped and as the leader of its own process group.
 * Resume sends SIGCONT to the child once. KillTreeAsync signals the whole group and polls for
 * exit, and Dispose force-kills and reaps whatever still runs. Exit is detected by non-blocking
 * waitpid and latched in _exited, because a reaped child cannot be waited on again. The flags are
 * read and written only while _gate is held.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Evrizo.Core.Abstractions;

namespace Evrizo.Infrastructure.Process;

[SupportedOSPlatform("macos")]
internal sealed class MacProcessHandle : IProcessHandle
{
    private const int SigKill = 9;
    private const int SigTerm = 15;
    private const int SigCont = 19;
    private const int WNoHang = 1;
    private readonly System.Threading.Lock _gate = new();
    private bool _resumed;
    private bool _exited;
    private bool _disposed;
    public MacProcessHandle(int pid) => Pid = pid;
    public int Pid { get; }

    public void Resume()
    {
        using var _ = _gate.EnterScope();
        if (_disposed || _resumed)
        {
            return;
        }

        // Only the child's own pid is signalled, not the group; on failure _resumed stays false,
        // so a later call tries again.
        if (Native.kill(Pid, SigCont) != 0)
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError(), $"SIGCONT failed for pid {Pid}.");
        }

        _resumed = true;
    }

    /// <summary>
    /// Force skips the SIGTERM. Any strategy except Force waits up to grace, ending early on exit
    /// or cancellation. If the group is still alive after that, it gets SIGKILL, followed by an
    /// uncancellable wait of at most two seconds.
    /// </summary>
    public async Task KillTreeAsync(TimeSpan grace, KillStrategy strategy, CancellationToken ct)
    {
        using (_gate.EnterScope())
        {
            if (_disposed || HasExitedLocked())
            {
                return;
            }
        }

        if (strategy == KillStrategy.Graceful)
        {
            SignalGroup(SigTerm);
        }

        if (strategy != KillStrategy.Force && grace > TimeSpan.Zero)
        {
            await WaitForExitAsync(grace, ct).ConfigureAwait(false);
        }

        using (_gate.EnterScope())
        {
            if (_disposed || HasExitedLocked())
            {
                return;
            }
        }

        SignalGroup(SigKill);
        await WaitForExitAsync(TimeSpan.FromSeconds(2), CancellationToken.None).ConfigureAwait(false);
    }

    private void SignalGroup(int signal)
    {
        // The child leads its own process group and every descendant inherits it - ONE killpg
        // reaps the whole tree (replacing the Windows Job Object). Killing a group the OS has
        // already reaped is the benign ESRCH race and is ignored.
        if (Native.kill(-Pid, signal) == 0)
        {
            return;
        }

        var errno = Marshal.GetLastPInvokeError();
        if (errno != 3) // ESRCH - group already gone
        {
            throw new Win32Exception(errno, $"signal {signal} failed for process group {Pid}.");
        }
    }

    private async Task WaitForExitAsync(TimeSpan timeout, CancellationToken ct)
    {
        // Polls every 50 ms until exit, disposal or the deadline; cancellation ends the wait
        // quietly instead of throwing, so KillTreeAsync still reaches its SIGKILL step.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            using (_gate.EnterScope())
            {
                if (_disposed || HasExitedLocked())
                {
                    break;
                }
            }

            try
            {
                await Task.Delay(50, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private bool HasExitedLocked()
    {
        if (_exited)
        {
            return true;
        }

        // With WNOHANG the call returns Pid once the child is reaped, 0 while it still runs, and
        // -1 on error such as no such child; -1 also counts as exited.
        var waited = Native.waitpid(Pid, out _, WNoHang);
        if (waited == Pid || waited == -1)
        {
            _exited = true;
        }

        return _exited;
    }

    public void Dispose()
    {
        using var _ = _gate.EnterScope();
        if (_disposed)
        {
            return;
        }

        // The blocking waitpid (options 0) reaps the killed child while _gate is held, so other
        // calls wait until it returns; errors from both calls are ignored here.
        if (!HasExitedLocked())
        {
            Native.kill(-Pid, SigKill);
            Native.waitpid(Pid, out int _, 0);
            _exited = true;
        }

        _disposed = true;
    }

    private static class Native
    {
        private const string LibSystem = "/usr/lib/libSystem.B.dylib";

        [DllImport(LibSystem, SetLastError = true)]
        public static extern int kill(int pid, int signal);

        [DllImport(LibSystem, SetLastError = true)]
        public static extern int waitpid(int pid, out int status, int options);
    }
}
