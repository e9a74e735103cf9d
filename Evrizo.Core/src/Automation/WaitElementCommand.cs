namespace Evrizo.Core.Automation;

/// <summary>
/// <c>waitElement</c>: poll until a control is present or absent, or until a property comparison
/// passes. A property comparison always waits for a present control. A null timeout means the
/// element timeout.
/// </summary>
public sealed record WaitElementCommand(
    SelectorTemplate Selector,
    ScriptValue? TimeoutMs,
    WaitState State,
    ElementProperty? Property = null,
    string? Op = null,
    ScriptValue? CompareTo = null) : AutomationCommand
{
    public override string Verb => "waitElement";
}
