namespace Evrizo.Core.Automation;

/// <summary><c>setClipboard</c>: write text to the clipboard.</summary>
public sealed record SetClipboardCommand(ScriptValue Text) : AutomationCommand
{
    public override string Verb => "setClipboard";
}
