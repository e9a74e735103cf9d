namespace Evrizo.UiAutomation.Windows;

/// <summary>How ready a matched control must be before a step acts on it (see <see cref="CandidateReadiness"/>).</summary>
internal enum ElementReadiness
{
    /// <summary>Matching the selector is enough.</summary>
    Match,
    Enabled,
    VisibleEnabled,
    VisibleUsableBounds,
    /// <summary>Visible, enabled and with usable bounds.</summary>
    Clickable,
}
