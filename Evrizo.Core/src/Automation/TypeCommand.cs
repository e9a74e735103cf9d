namespace Evrizo.Core.Automation;

/// <summary><c>type</c>: send literal text to the focused control.</summary>
public sealed record TypeCommand(ScriptValue Text) : AutomationCommand
{
    public override string Verb => "type";
}
