namespace Evrizo.Core.Automation;

/// <summary><c>clearValue</c>: clear a control's value through the Value pattern.</summary>
public sealed record ClearValueCommand(SelectorTemplate Selector) : AutomationCommand
{
    public override string Verb => "clearValue";
}
