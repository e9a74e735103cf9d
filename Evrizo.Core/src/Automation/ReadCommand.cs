namespace Evrizo.Core.Automation;

/// <summary><c>read</c>: read a control property into the variable <paramref name="Into"/>.</summary>
public sealed record ReadCommand(SelectorTemplate Selector, ElementProperty Property, string Into) : AutomationCommand
{
    public override string Verb => "read";
}
