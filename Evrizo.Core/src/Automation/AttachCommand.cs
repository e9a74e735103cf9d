namespace Evrizo.Core.Automation;

/// <summary><c>attach</c>: select the target process. A target that reads as a positive integer is a PID, anything else a process name.</summary>
public sealed record AttachCommand(ScriptValue Target) : AutomationCommand
{
    public override string Verb => "attach";
}
