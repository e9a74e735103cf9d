namespace Evrizo.Core.Automation;

/// <summary>
/// Which window to inspect: the main window of a process (by <paramref name="TargetPid"/> or
/// <paramref name="ProcessName"/>), or the window whose title contains
/// <paramref name="WindowTitle"/> (within that process when one is given). The walk stops at
/// <paramref name="MaxDepth"/> levels below the window or after <paramref name="MaxResults"/> controls.
/// </summary>
public sealed record AutomationInspectRequest(
    int? TargetPid = null,
    string? ProcessName = null,
    string? WindowTitle = null,
    int MaxDepth = 12,
    int MaxResults = 500,
    int SchemaVersion = AutomationProtocol.SchemaVersion);
