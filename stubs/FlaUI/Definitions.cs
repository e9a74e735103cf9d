// Stands in for FlaUI (FlaUI.Core and FlaUI.UIA3), which no registry here serves: only the members
// that the Windows helper uses. Windows UI Automation can't run here, so every entry point
// throws PlatformNotSupportedException; the types it would hand out are abstract.
namespace FlaUI.Core.Definitions
{
    public enum ToggleState
    {
        Off,
        On,
    }

    public enum ExpandCollapseState
    {
        Collapsed,
        Expanded,
        PartiallyExpanded,
        LeafNode,
    }

    /// <summary>The UIA control type of an element.</summary>
    public enum ControlType
    {
    }
}
