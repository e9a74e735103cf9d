namespace Evrizo.Core.Automation;

/// <summary><c>keyDown</c>: press and hold a single key.</summary>
public sealed record KeyDownCommand(ScriptValue Key) : AutomationCommand
{
    public override string Verb => "keyDown";
}
