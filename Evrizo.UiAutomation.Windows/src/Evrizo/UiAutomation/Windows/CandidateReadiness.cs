using Evrizo.Core.Automation;

namespace Evrizo.UiAutomation.Windows;

/// <summary>
/// The per-window readiness gate, mirroring the macOS engine's
/// <c>readinessSatisfied</c>. Pure (over an <see cref="ElementCandidate"/>) so it is
/// unit-testable without FlaUI.
/// </summary>
internal static class CandidateReadiness
{
    /// <summary>True when the candidate satisfies the requested readiness level.</summary>
    public static bool IsReady(ElementCandidate c, ElementReadiness readiness) => readiness switch
    {
        ElementReadiness.Match            => true,
        ElementReadiness.Enabled          => c.Enabled,
        ElementReadiness.VisibleEnabled   => !c.Offscreen && c.Enabled,
        ElementReadiness.VisibleUsableBounds => !c.Offscreen && c.HasUsableBounds,
        ElementReadiness.Clickable        => !c.Offscreen && c.Enabled && c.HasUsableBounds,
        _                                 => true,
    };

    /// <summary>Human phrase for each readiness level (the not-found message).</summary>
    public static string Describe(ElementReadiness readiness) => readiness switch
    {
        ElementReadiness.Enabled             => "enabled",
        ElementReadiness.VisibleEnabled      => "visible and enabled",
        ElementReadiness.VisibleUsableBounds => "visible with usable bounds",
        ElementReadiness.Clickable           => "visible, enabled, with usable bounds",
        _                                    => "present",
    };
}
