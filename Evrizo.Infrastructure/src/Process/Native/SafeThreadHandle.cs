using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace Evrizo.Infrastructure.Process.Native;

/// <summary>A thread handle returned by CreateProcess, adopted with Marshal.InitHandle.</summary>
[SupportedOSPlatform("windows")]
internal sealed class SafeThreadHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public SafeThreadHandle() : base(ownsHandle: true)
    {
    }

    protected override bool ReleaseHandle() => Kernel32.CloseHandle(handle);
}
