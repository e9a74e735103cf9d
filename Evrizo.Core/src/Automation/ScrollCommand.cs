namespace Evrizo.Core.Automation;

/// <summary><c>scroll</c>: turn the wheel by signed lines (negative = down).</summary>
public sealed record ScrollCommand(ScriptValue Lines) : AutomationCommand
{
    public override string Verb => "scroll";
}
