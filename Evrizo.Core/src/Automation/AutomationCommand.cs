namespace Evrizo.Core.Automation;

/// <summary>
/// One parsed step of a UI-automation script. <see cref="AutomationScriptParser"/> yields these and
/// stamps each with the script line it came from, which step traces and failures report.
/// </summary>
public abstract record AutomationCommand
{
    /// <summary>The script verb, as written in the script.</summary>
    public abstract string Verb { get; }

    /// <summary>1-based line of the step in the script.</summary>
    public int Line { get; init; }
}
