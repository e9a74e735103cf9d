namespace Evrizo.Core.Automation;

/// <summary><c>wait</c>: pause for a number of milliseconds.</summary>
public sealed record WaitCommand(ScriptValue Milliseconds) : AutomationCommand
{
    public override string Verb => "wait";
}
