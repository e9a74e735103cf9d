namespace Evrizo.Core.Automation;

/// <summary>
/// One verb of the script language: its name, the syntax and summary shown in the reference, an
/// example, and the parser that turns the step's argument into a command.
/// </summary>
public sealed record AutomationVerb(
    string Name,
    string Syntax,
    string Summary,
    string Example,
    Func<AutomationArg, AutomationCommand> Parse);
