namespace Evrizo.Core.Automation;

/// <summary><c>windowTitle</c>: read the focused window's title into the variable <paramref name="Into"/>.</summary>
public sealed record WindowTitleCommand(string Into) : AutomationCommand
{
    public override string Verb => "windowTitle";
}
