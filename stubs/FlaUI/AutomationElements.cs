// Stands in for FlaUI (FlaUI.Core and FlaUI.UIA3), which no registry here serves: only the members
// that the Windows helper uses. Windows UI Automation can't run here, so every entry point
// throws PlatformNotSupportedException; the types it would hand out are abstract.
using System.Drawing;
using FlaUI.Core.Conditions;
using FlaUI.Core.Definitions;
using FlaUI.Core.Patterns;

namespace FlaUI.Core.AutomationElements
{
    /// <summary>An element of the UI Automation tree.</summary>
    public abstract class AutomationElement
    {
        public abstract string Name { get; }

        public abstract Rectangle BoundingRectangle { get; }

        public abstract IAutomationElementProperties Properties { get; }

        public abstract IAutomationElementPatterns Patterns { get; }

        public abstract AutomationElement[] FindAllDescendants(Func<ConditionFactory, ConditionBase> conditionFunc);

        public abstract AutomationElement[] FindAllChildren();

        public abstract void Click();

        public abstract void RightClick();

        public abstract void DoubleClick();

        public abstract void Focus();

        public abstract Window AsWindow();

        public abstract TextBox AsTextBox();
    }

    public abstract class Window : AutomationElement
    {
    }

    public abstract class TextBox : AutomationElement
    {
        /// <summary>Throws <see cref="Exceptions.MethodNotSupportedException"/> when no pattern gives the text.</summary>
        public abstract string Text { get; }
    }

    public interface IAutomationElementProperties
    {
        AutomationProperty<string> AutomationId { get; }
        AutomationProperty<string> Name { get; }
        AutomationProperty<string> LocalizedControlType { get; }
        AutomationProperty<ControlType> ControlType { get; }
        AutomationProperty<bool> IsEnabled { get; }
        AutomationProperty<bool> IsOffscreen { get; }
        AutomationProperty<bool> HasKeyboardFocus { get; }
        AutomationProperty<Rectangle> BoundingRectangle { get; }
        AutomationProperty<IntPtr> NativeWindowHandle { get; }
    }

    public interface IAutomationElementPatterns
    {
        AutomationPattern<ITogglePattern> Toggle { get; }
        AutomationPattern<IValuePattern> Value { get; }
        AutomationPattern<IInvokePattern> Invoke { get; }
        AutomationPattern<ISelectionItemPattern> SelectionItem { get; }
        AutomationPattern<IExpandCollapsePattern> ExpandCollapse { get; }
        AutomationPattern<IScrollItemPattern> ScrollItem { get; }
    }
}
