namespace Evrizo.Core.Automation;

/// <summary><c>setValue</c>: set a control's value through the Value pattern.</summary>
public sealed record SetValueCommand(SelectorTemplate Selector, ScriptValue Value) : AutomationCommand
{
    public override string Verb => "setValue";
}
