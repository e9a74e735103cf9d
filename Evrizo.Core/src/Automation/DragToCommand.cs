namespace Evrizo.Core.Automation;

/// <summary><c>dragTo</c>: press-drag from the cursor to absolute pixels.</summary>
public sealed record DragToCommand(ScriptValue X, ScriptValue Y) : AutomationCommand
{
    public override string Verb => "dragTo";
}
