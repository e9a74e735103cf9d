using Evrizo.Core.Automation;

namespace Evrizo.UiAutomation.Windows;

/// <summary>
/// <c>inspect</c> mode: finds the requested window — the main window of the process given by pid
/// or name, or the window whose title contains the given text (within that process when one is
/// given) — and lists its controls depth-first, so a script author can pick selectors.
/// </summary>
internal static class InspectRunner
{
    public static AutomationInspectResponse Run(AutomationInspectRequest request, CancellationToken ct)
    {
        var hasProcess = request.TargetPid is not null || !string.IsNullOrWhiteSpace(request.ProcessName);
        var hasTitle = !string.IsNullOrWhiteSpace(request.WindowTitle);
        if (!hasProcess && !hasTitle)
            return AutomationInspectResponse.Fail("inspect needs a target pid, a process name or a window title");
        if (request.MaxDepth < 1 || request.MaxResults < 1)
            return AutomationInspectResponse.Fail("maxDepth and maxResults must be positive");

        using var session = new FlaUiSession();
        try
        {
            if (request.TargetPid is int pid) session.AttachByPid(pid);
            else if (hasProcess) session.AttachByName(request.ProcessName!);

            if (hasTitle)
            {
                var found = hasProcess
                    ? session.SelectProcessWindowByTitle(request.WindowTitle!)
                    : session.SelectWindowByTitle(request.WindowTitle!);
                if (!found)
                    return AutomationInspectResponse.Fail($"no window with a title containing '{request.WindowTitle}'");
            }

            var elements = session.Inspect(request.MaxDepth, request.MaxResults, ct);
            return new AutomationInspectResponse(
                AutomationStatus.ok, $"{elements.Count} element(s) in '{session.CurrentWindowTitle}'", elements);
        }
        catch (AutomationFailure f)
        {
            return AutomationInspectResponse.Fail(f.Message);
        }
        catch (OperationCanceledException)
        {
            return AutomationInspectResponse.Fail("inspect timed out");
        }
    }
}
