namespace Evrizo.Core.Automation;

/// <summary><c>keyUp</c>: release a held key.</summary>
public sealed record KeyUpCommand(ScriptValue Key) : AutomationCommand
{
    public override string Verb => "keyUp";
}
