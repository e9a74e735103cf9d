namespace Evrizo.Core.Automation;

/// <summary><c>mousePos</c>: read the cursor position, as <c>x,y</c>, into the variable <paramref name="Into"/>.</summary>
public sealed record MousePosCommand(string Into) : AutomationCommand
{
    public override string Verb => "mousePos";
}
