namespace Evrizo.Core.Automation;

/// <summary><c>resizeWindow</c>: resize the target window.</summary>
public sealed record ResizeWindowCommand(ScriptValue W, ScriptValue H) : AutomationCommand
{
    public override string Verb => "resizeWindow";
}
