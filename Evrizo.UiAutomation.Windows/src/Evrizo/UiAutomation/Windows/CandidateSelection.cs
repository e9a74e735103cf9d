using Evrizo.Core.Automation;

namespace Evrizo.UiAutomation.Windows;

/// <summary>
/// A cross-platform element candidate, so the selector-match code is pure and
/// unit-testable without FlaUI. The only FlaUI-aware piece is mapping a UIAElement
/// to one of these and back (in <see cref="SelectorFinder"/>).
/// </summary>
internal sealed record ElementCandidate(
    string AutomationId,
    string Name,
    string ControlType,
    bool Enabled,
    bool Offscreen,
    bool? Checked,
    int X, int Y, int Width, int Height,
    // 0 = the window's own root, 1 = its direct children, …; lets the not-found
    // diagnostic show the nearest candidates instead of the frame's first N.
    int Depth = 0)
{
    /// <summary>Screen geometry is usable (non-zero extents) - the clickable/ready gate.</summary>
    public bool HasUsableBounds => Width > 0 && Height > 0;

    /// <summary><c>X,Y,W,H</c>, for a one-line diagnostic.</summary>
    public string Bounds => $"{X},{Y},{Width},{Height}";
}

/// <summary>
/// Selector-match + index-pick logic, mirroring the macOS engine's
/// <c>matchingCandidates</c> (Element.swift): unset criteria match anything, every
/// set criterion is an exact match, and a set <c>index</c> picks the nth match.
/// <c>visible == (!candidate.Offscreen)</c>; <c>checked</c> matches only when the
/// candidate reports a toggle state and it equals.
/// </summary>
internal static class CandidateSelection
{
    /// <summary>Pick the matching candidate (or the index-th), else null.</summary>
    public static ElementCandidate? Select(
        IReadOnlyList<ElementCandidate> candidates, ElementSelector sel)
    {
        var matches = FilterList(candidates, sel);
        // With no index the first match is returned; a negative or out-of-range index yields null
        // rather than throwing.
        int idx = sel.Index ?? 0;
        return idx >= 0 && idx < matches.Count ? matches[idx] : null;
    }

    /// <summary>How many candidates match the selector (ignoring <c>index</c>).</summary>
    public static int CountMatches(IReadOnlyList<ElementCandidate> candidates, ElementSelector sel)
        => FilterList(candidates, sel).Count;

    private static List<ElementCandidate> FilterList(
        IReadOnlyList<ElementCandidate> candidates, ElementSelector sel)
    {
        var matches = new List<ElementCandidate>();
        foreach (var c in candidates)
        {
            // Criteria compare with ordinal equality, so case and surrounding whitespace must
            // match exactly.
            if (sel.AutomationId is not null && c.AutomationId != sel.AutomationId) continue;
            if (sel.Name is not null && c.Name != sel.Name) continue;
            if (sel.Enabled is { } enabled && c.Enabled != enabled) continue;
            // Visible is the inverse of Offscreen, so an off-screen element fails visible=true.
            if (sel.Visible is { } visible && (!c.Offscreen) != visible) continue;
            // A set Checked criterion never matches a candidate whose Checked is null, even when
            // false is wanted.
            if (sel.Checked is { } wantChecked && !(c.Checked is { } got && got == wantChecked)) continue;
            matches.Add(c);
        }
        return matches;
    }
}
