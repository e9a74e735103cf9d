// Stands in for FlaUI (FlaUI.Core and FlaUI.UIA3), which no registry here serves: only the members
// that the Windows helper uses. Windows UI Automation can't run here, so every entry point
// throws PlatformNotSupportedException; the types it would hand out are abstract.
namespace FlaUI.Core.Exceptions
{
    /// <summary>The element does not support the requested operation.</summary>
    public class MethodNotSupportedException : Exception
    {
        public MethodNotSupportedException(string message) : base(message)
        {
        }
    }

    /// <summary>The element is no longer available (it went stale).</summary>
    public class ElementNotAvailableException : Exception
    {
    }
}
