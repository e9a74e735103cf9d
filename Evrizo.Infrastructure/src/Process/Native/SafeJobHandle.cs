using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace Evrizo.Infrastructure.Process.Native;

/// <summary>A job object handle; closing the last one kills a kill-on-close job's processes.</summary>
[SupportedOSPlatform("windows")]
internal sealed class SafeJobHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public SafeJobHandle() : base(ownsHandle: true)
    {
    }

    protected override bool ReleaseHandle() => Kernel32.CloseHandle(handle);
}
