namespace Evrizo.Core.Automation;

/// <summary><c>focusElement</c>: give a control keyboard focus.</summary>
public sealed record FocusElementCommand(SelectorTemplate Selector) : AutomationCommand
{
    public override string Verb => "focusElement";
}
