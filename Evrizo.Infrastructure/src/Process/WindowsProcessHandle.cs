using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Evrizo.Core.Abstractions;
using Evrizo.Infrastructure.Process.Native;
using Microsoft.Win32.SafeHandles;

namespace Evrizo.Infrastructure.Process;

/// <summary>
/// Wraps a child created suspended inside a kill-on-close job object and in its own console
/// process group; all state is guarded by _gate.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsProcessHandle : IProcessHandle
{
    private readonly System.Threading.Lock _gate = new();
    private readonly SafeJobHandle _job;
    private readonly SafeProcessHandle _process;
    private readonly SafeThreadHandle _thread;
    private bool _resumed;
    private bool _disposed;

    public WindowsProcessHandle(SafeJobHandle job, SafeProcessHandle process, SafeThreadHandle thread, int pid)
    {
        _job = job;
        _process = process;
        _thread = thread;
        Pid = pid;
    }

    public int Pid { get; }

    public void Resume()
    {
        // Resume is idempotent and does nothing after dispose.
        using var _ = _gate.EnterScope();
        if (_disposed || _resumed)
        {
            return;
        }

        if (Kernel32.ResumeThread(_thread) == uint.MaxValue)
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError(), $"ResumeThread failed for pid {Pid}.");
        }

        _resumed = true;
    }

    /// <summary>
    /// Graceful sends CTRL_BREAK to the child's process group and waits up to grace; otherwise
    /// only the wait may apply; the whole job is terminated if the child is still alive.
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
            // The group id is the child's pid (CREATE_NEW_PROCESS_GROUP). The event reaches it
            // only when this process shares its console, so a failure here is not an error: the
            // job termination below still ends the tree.
            Kernel32.GenerateConsoleCtrlEvent(Kernel32.CtrlBreakEvent, (uint)Pid);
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

            // Terminating the job ends the child and every process it spawned into the job.
            if (!Kernel32.TerminateJobObject(_job, 1))
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError(), $"TerminateJobObject failed for pid {Pid}.");
            }
        }

        await WaitForExitAsync(TimeSpan.FromSeconds(2), CancellationToken.None).ConfigureAwait(false);
    }

    private async Task WaitForExitAsync(TimeSpan timeout, CancellationToken ct)
    {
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

    private bool HasExitedLocked() => Kernel32.WaitForSingleObject(_process, 0) == Kernel32.WaitObject0;

    public void Dispose()
    {
        using var _ = _gate.EnterScope();
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Closing the job's only handle kills whatever is still running in it.
        _job.Dispose();
        _thread.Dispose();
        _process.Dispose();
    }
}
