namespace Evrizo.Core.Automation;

/// <summary>The controls of the inspected window, in tree order, or why there are none.</summary>
public sealed record AutomationInspectResponse(
    AutomationStatus Status,
    string Message,
    IReadOnlyList<ElementSummary> Elements,
    int SchemaVersion = AutomationProtocol.SchemaVersion)
{
    public static AutomationInspectResponse Fail(string message) => new(AutomationStatus.fail, message, []);
}
