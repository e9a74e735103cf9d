namespace Evrizo.Core.Automation;

/// <summary><c>moveWindow</c>: move the target window to absolute pixels.</summary>
public sealed record MoveWindowCommand(ScriptValue X, ScriptValue Y) : AutomationCommand
{
    public override string Verb => "moveWindow";
}
