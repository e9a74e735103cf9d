namespace Evrizo.Core.Automation;

/// <summary><c>moveRel</c>: move the mouse by a signed pixel delta.</summary>
public sealed record MoveRelCommand(ScriptValue Dx, ScriptValue Dy) : AutomationCommand
{
    public override string Verb => "moveRel";
}
