namespace Evrizo.Core.Automation;

/// <summary><c>getClipboard</c>: read the clipboard into the variable <paramref name="Into"/>.</summary>
public sealed record GetClipboardCommand(string Into) : AutomationCommand
{
    public override string Verb => "getClipboard";
}
