namespace Evrizo.Core.Automation;

/// <summary><c>keys</c>: send a key chord such as <c>ctrl+s</c> (see <see cref="AutomationKeys"/>).</summary>
public sealed record KeysCommand(ScriptValue Chord) : AutomationCommand
{
    public override string Verb => "keys";
}
