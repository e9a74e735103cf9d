using System.Text;
using Evrizo.Core.Automation;

namespace Evrizo.UiAutomation.Windows;

/// <summary>
/// The not-found diagnostic: given the selector, the budget used, and the
/// candidates seen, build a compact message listing the nearest few
/// controls, with per-field/total caps and control-character sanitisation - the
/// same shape as the macOS engine's <c>NotFoundDiagnostic</c>, so a selector bug is
/// diagnosable from the message alone.
/// </summary>
internal static class SelectorDiagnostics
{
    public static string BuildNotFound(
        string? windowTitle,
        ElementSelector sel,
        long elapsedMs,
        ElementReadiness readiness,
        IReadOnlyList<ElementCandidate> candidates,
        int maxCandidates = 10,
        int maxTextLen = 60,
        int maxTotal = 2000)
    {
        var sb = new StringBuilder();
        sb.Append($"element {sel.Describe()} not found (needed {CandidateReadiness.Describe(readiness)}) ");
        sb.Append($"within {elapsedMs}ms in window '{CapField(windowTitle ?? "(none)", maxTextLen)}'.");
        // Ranking comes before Take, so the shortlist holds the ten closest candidates, not the
        // first ten seen.
        var shortlist = Prioritise(sel, candidates).Take(maxCandidates).ToList();
        if (shortlist.Count == 0)
        {
            sb.Append(" No candidate controls in the current window.");
            return CapTotal(sb.ToString(), maxTotal);
        }
        sb.Append($" {shortlist.Count} nearby candidate(s):");
        foreach (var c in shortlist)
            sb.Append("\n  " + Summarize(c, maxTextLen));
        return CapTotal(sb.ToString(), maxTotal);
    }

    /// <summary>One compact <c>id/name/role/enabled/visible/bounds</c> line.</summary>
    public static string Summarize(ElementCandidate c, int maxTextLen)
    {
        string checkedPart = c.Checked is { } ch ? " checked=" + (ch ? "true" : "false") : "";
        return $"id={CapField(c.AutomationId, maxTextLen)} name=\"{CapField(c.Name, maxTextLen)}\" " +
               $"ControlType={CapField(c.ControlType, maxTextLen)} enabled={c.Enabled} visible={!c.Offscreen}" +
               $"{checkedPart} bounds={c.Bounds}";
    }

    /// <summary>Rank candidates by similarity to the target (ties keep the original order).</summary>
    private static IEnumerable<ElementCandidate> Prioritise(ElementSelector sel, IReadOnlyList<ElementCandidate> candidates)
    {
        // AutomationId outranks Name as the ranking target; with neither set every candidate
        // scores 3 and the original order stands.
        string target = sel.AutomationId ?? sel.Name ?? "";
        int Score(ElementCandidate c)
        {
            if (target.Length == 0) return 3; // no target to rank by
            string ai = c.AutomationId ?? "";
            string nm = c.Name ?? "";
            if (ai.StartsWith(target, StringComparison.OrdinalIgnoreCase)
                || nm.StartsWith(target, StringComparison.OrdinalIgnoreCase)) return 0; // prefix
            if (ai.Contains(target, StringComparison.OrdinalIgnoreCase)
                || nm.Contains(target, StringComparison.OrdinalIgnoreCase)) return 1;   // substring
            return 2;
        }
        // The index tiebreak keeps equal scores in input order, which Depth ordering upstream
        // makes nearest-first.
        return candidates.Select((c, i) => (c, i)).OrderBy(t => Score(t.c)).ThenBy(t => t.i).Select(t => t.c);
    }

    /// <summary>Cap a single field (appending <c>…</c> when clipped).</summary>
    private static string CapField(string s, int max)
    {
        string safe = Sanitize(s ?? "");
        // The ellipsis counts toward the cap: with max 60 a 100-char field becomes 59 chars plus
        // "…", 60 in total.
        return safe.Length > max ? safe[..Math.Max(0, max - 1)] + "…" : safe;
    }

    /// <summary>Replace control characters with spaces so each field stays on one readable line.</summary>
    private static string Sanitize(string s)
    {
        var cs = s.ToCharArray();
        for (int i = 0; i < cs.Length; i++)
            if (char.IsControl(cs[i])) cs[i] = ' ';
        return new string(cs);
    }

    /// <summary>Cap the whole message at a backstop budget.</summary>
    private static string CapTotal(string s, int max) =>
        s.Length > max ? s[..Math.Max(0, max - 1)] + "…" : s;
}
