namespace Evrizo.Core.Automation;

/// <summary><c>waitWindow</c>: poll until a window title contains the text. A null timeout means the element timeout.</summary>
public sealed record WaitWindowCommand(ScriptValue TitleSubstring, ScriptValue? TimeoutMs) : AutomationCommand
{
    public override string Verb => "waitWindow";
}
