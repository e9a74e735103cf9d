namespace Evrizo.Core.Automation;

/// <summary><c>collapse</c>: collapse a control through the ExpandCollapse pattern.</summary>
public sealed record CollapseCommand(SelectorTemplate Selector) : AutomationCommand
{
    public override string Verb => "collapse";
}
