namespace Evrizo.Core.Automation;

/// <summary><c>toggle</c>: bring a toggle control to a state, or flip it.</summary>
public sealed record ToggleCommand(SelectorTemplate Selector, ToggleTarget State) : AutomationCommand
{
    public override string Verb => "toggle";
}
