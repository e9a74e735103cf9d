namespace Evrizo.Core.Automation;

/// <summary>One control found by an inspection, with its depth below the window.</summary>
/// <param name="Bounds">Screen rectangle as <c>x,y,width,height</c>.</param>
/// <param name="Checked">The toggle state, for controls that have one.</param>
public sealed record ElementSummary(
    string? AutomationId,
    string? Name,
    string ControlType,
    bool Enabled,
    bool Offscreen,
    bool? Checked,
    string Bounds,
    int Depth);
