namespace Evrizo.Core.Automation;

/// <summary><c>move</c>: move the mouse to absolute screen pixels.</summary>
public sealed record MoveCommand(ScriptValue X, ScriptValue Y) : AutomationCommand
{
    public override string Verb => "move";
}
