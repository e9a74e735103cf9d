namespace Evrizo.Core.Automation;

/// <summary>
/// A control property that <c>read</c>, <c>assert</c> and <c>waitElement</c> look at. The script
/// names the first seven (<see cref="AutomationVerbs.ParseProperty"/>); the others are UIA state a
/// helper may read.
/// </summary>
public enum ElementProperty
{
    Text,
    Name,
    Enabled,
    Checked,
    Selected,
    Exists,
    Bounds,
    IsExpanded,
    IsOffscreen,
    HasKeyboardFocus,
}
