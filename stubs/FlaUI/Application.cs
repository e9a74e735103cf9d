// Stands in for FlaUI (FlaUI.Core and FlaUI.UIA3), which no registry here serves: only the members
// that the Windows helper uses. Windows UI Automation can't run here, so every entry point
// throws PlatformNotSupportedException; the types it would hand out are abstract.
using FlaUI.Core.AutomationElements;

namespace FlaUI.Core
{
    /// <summary>A running application that automation attached to.</summary>
    public abstract class Application
    {
        /// <summary>Attaches to the running process with this executable name.</summary>
        public static Application Attach(string executable) => throw StandIn.Unavailable();

        public static Application Attach(int processId) => throw StandIn.Unavailable();

        /// <summary>The main window, waiting for it up to <paramref name="waitTimeout"/>.</summary>
        public abstract Window GetMainWindow(AutomationBase automation, TimeSpan? waitTimeout = null);

        public abstract Window[] GetAllTopLevelWindows(AutomationBase automation);
    }
}
