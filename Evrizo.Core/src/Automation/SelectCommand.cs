namespace Evrizo.Core.Automation;

/// <summary><c>select</c>: select a list or radio item through the SelectionItem pattern.</summary>
public sealed record SelectCommand(SelectorTemplate Selector) : AutomationCommand
{
    public override string Verb => "select";
}
