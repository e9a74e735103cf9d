namespace Evrizo.Core.Automation;

/// <summary><c>focus</c> with no argument: bring the attached process's main window to the foreground.</summary>
public sealed record FocusMainCommand : AutomationCommand
{
    public override string Verb => "focus";
}
