namespace Evrizo.Core.Automation;

/// <summary>The outcome of a script run.</summary>
/// <param name="Message">A one-line summary, or what went wrong.</param>
/// <param name="Steps">A trace of each step run, the failed one last.</param>
/// <param name="Output">The fields set by <c>output</c> steps; null when none ran.</param>
/// <param name="Line">The script line that failed, when one is to blame.</param>
public sealed record AutomationResponse(
    AutomationStatus Status,
    FailureKind? FailureKind,
    string Message,
    long? TotalMs,
    IReadOnlyList<AutomationStepTrace> Steps,
    IReadOnlyDictionary<string, string>? Output = null,
    int? Line = null,
    int SchemaVersion = AutomationProtocol.SchemaVersion)
{
    public static AutomationResponse Ok(
        string summary, IReadOnlyList<AutomationStepTrace> traces, IReadOnlyDictionary<string, string>? output) =>
        new(AutomationStatus.ok, null, summary, null, traces, output);

    public static AutomationResponse Fail(
        string message, int? line = null, IReadOnlyList<AutomationStepTrace>? traces = null) =>
        new(AutomationStatus.fail, null, message, null, traces ?? [], Line: line);
}
