// Stands in for FlaUI (FlaUI.Core and FlaUI.UIA3), which no registry here serves: only the members
// that the Windows helper uses. Windows UI Automation can't run here, so every entry point
// throws PlatformNotSupportedException; the types it would hand out are abstract.
using FlaUI.Core.Definitions;

namespace FlaUI.Core.Patterns
{
    public interface ITogglePattern
    {
        AutomationProperty<ToggleState> ToggleState { get; }
        void Toggle();
    }

    public interface IValuePattern
    {
        AutomationProperty<bool> IsReadOnly { get; }
        AutomationProperty<string> Value { get; }
        void SetValue(string value);
    }

    public interface IInvokePattern
    {
        void Invoke();
    }

    public interface ISelectionItemPattern
    {
        AutomationProperty<bool> IsSelected { get; }
        void Select();
    }

    public interface IExpandCollapsePattern
    {
        AutomationProperty<ExpandCollapseState> ExpandCollapseState { get; }
        void Expand();
        void Collapse();
    }

    public interface IScrollItemPattern
    {
        void ScrollIntoView();
    }
}
