namespace Evrizo.Core.Automation;

/// <summary><c>focus: "&lt;titleSub&gt;"</c>: bring the first window whose title contains the text to the foreground.</summary>
public sealed record FocusWindowCommand(ScriptValue TitleSubstring) : AutomationCommand
{
    public override string Verb => "focus";
}
