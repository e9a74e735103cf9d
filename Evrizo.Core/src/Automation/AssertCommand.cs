namespace Evrizo.Core.Automation;

/// <summary>
/// <c>assert</c>: fail the run unless a check passes. Either a control's
/// <paramref name="Property"/> (with <paramref name="Selector"/>) or a whole
/// <paramref name="Value"/> is compared with <paramref name="Op"/>; an operator that takes one
/// compares against <paramref name="CompareTo"/>.
/// </summary>
public sealed record AssertCommand(
    SelectorTemplate? Selector = null,
    ElementProperty? Property = null,
    string? Op = null,
    ScriptValue? CompareTo = null,
    ScriptValue? Value = null) : AutomationCommand
{
    public override string Verb => "assert";
}
