namespace Evrizo.Core.Automation;

/// <summary><c>invoke</c>: invoke a control through the first pattern it supports.</summary>
public sealed record InvokeCommand(SelectorTemplate Selector) : AutomationCommand
{
    public override string Verb => "invoke";
}
