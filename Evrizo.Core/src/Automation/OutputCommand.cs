namespace Evrizo.Core.Automation;

/// <summary><c>output</c>: add <paramref name="Field"/> with the resolved value to the run's output map.</summary>
public sealed record OutputCommand(string Field, ScriptValue Value) : AutomationCommand
{
    public override string Verb => "output";
}
