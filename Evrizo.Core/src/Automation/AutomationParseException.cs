namespace Evrizo.Core.Automation;

/// <summary>A script step that does not follow the grammar; the parser reports it with the step's line.</summary>
public sealed class AutomationParseException : Exception
{
    public AutomationParseException(string message) : base(message) { }
}
