namespace Evrizo.Core.Automation;

/// <summary>A script error and the 1-based line it was found on.</summary>
public sealed record AutomationParseError(int Line, string Message)
{
    public override string ToString() => $"line {Line}: {Message}";
}
