namespace Evrizo.Core.Automation;

/// <summary><c>scrollIntoView</c>: scroll a control into view through the ScrollItem pattern.</summary>
public sealed record ScrollIntoViewCommand(SelectorTemplate Selector) : AutomationCommand
{
    public override string Verb => "scrollIntoView";
}
