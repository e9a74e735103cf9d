// Stands in for FlaUI (FlaUI.Core and FlaUI.UIA3), which no registry here serves: only the members
// that the Windows helper uses. Windows UI Automation can't run here, so every entry point
// throws PlatformNotSupportedException; the types it would hand out are abstract.
using FlaUI.Core;
using FlaUI.Core.AutomationElements;

namespace FlaUI.UIA3
{
    /// <summary>The UI Automation 3 (COM) backend.</summary>
    public sealed class UIA3Automation : AutomationBase
    {
        public UIA3Automation() => throw StandIn.Unavailable();

        public override ITreeWalkerFactory TreeWalkerFactory => throw StandIn.Unavailable();

        public override AutomationElement GetDesktop() => throw StandIn.Unavailable();

        public override void Dispose()
        {
        }
    }
}
