// Stands in for FlaUI (FlaUI.Core and FlaUI.UIA3), which no registry here serves: only the members
// that the Windows helper uses. Windows UI Automation can't run here, so every entry point
// throws PlatformNotSupportedException; the types it would hand out are abstract.
namespace FlaUI.Core.Conditions
{
    /// <summary>Builds the conditions an element search matches.</summary>
    public abstract class ConditionFactory
    {
        public abstract ConditionBase ByAutomationId(string automationId);

        public abstract ConditionBase ByName(string name);
    }

    public abstract class ConditionBase
    {
        /// <summary>A condition that holds when both this one and <paramref name="condition"/> hold.</summary>
        public abstract ConditionBase And(ConditionBase condition);
    }
}
