// Stands in for FlaUI (FlaUI.Core and FlaUI.UIA3), which no registry here serves: only the members
// that the Windows helper uses. Windows UI Automation can't run here, so every entry point
// throws PlatformNotSupportedException; the types it would hand out are abstract.
namespace FlaUI.Core
{
    internal static class StandIn
    {
        public static PlatformNotSupportedException Unavailable() =>
            new("Windows UI Automation can't run here: this build uses the FlaUI stand-in (stubs/FlaUI).");
    }
}
