namespace Evrizo.Core.Automation;

/// <summary>Runs UI-automation scripts and inspects windows on this machine.</summary>
public interface IAutomationRunner
{
    /// <summary>Runs the request's script; failures come back as a failed response, not as exceptions.</summary>
    Task<AutomationResponse> RunAsync(AutomationRequest request, CancellationToken ct);

    /// <summary>Lists the controls of a window, for writing selectors.</summary>
    Task<AutomationInspectResponse> InspectAsync(AutomationInspectRequest request, CancellationToken ct);
}
