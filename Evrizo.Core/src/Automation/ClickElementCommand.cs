namespace Evrizo.Core.Automation;

/// <summary><c>clickElement</c>: find a control, waiting until it is clickable, and click it.</summary>
public sealed record ClickElementCommand(SelectorTemplate Selector, ClickKind Kind) : AutomationCommand
{
    public override string Verb => "clickElement";
}
