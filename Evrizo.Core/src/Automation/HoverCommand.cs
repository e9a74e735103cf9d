namespace Evrizo.Core.Automation;

/// <summary><c>hover</c>: move the mouse over a control.</summary>
public sealed record HoverCommand(SelectorTemplate Selector) : AutomationCommand
{
    public override string Verb => "hover";
}
