namespace Evrizo.Core.Automation;

/// <summary><c>expand</c>: expand a control through the ExpandCollapse pattern.</summary>
public sealed record ExpandCommand(SelectorTemplate Selector) : AutomationCommand
{
    public override string Verb => "expand";
}
