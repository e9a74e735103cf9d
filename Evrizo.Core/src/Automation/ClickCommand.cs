namespace Evrizo.Core.Automation;

/// <summary><c>click</c>: click at the current cursor position.</summary>
public sealed record ClickCommand(ClickKind Kind) : AutomationCommand
{
    public override string Verb => "click";
}
