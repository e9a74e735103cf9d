using System;
using System.Collections.Generic;
using System.Linq;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade;

/// <summary>
/// What the sessions list overlays on a session row: a live activity (thinking, awaiting
/// approval) or a finished turn whose last event is the error report. None of these are part of
/// the feed itself, so the list computes them beside the feed revision the rows go stale with.
/// </summary>
public sealed class SessionIndicators
{
    /// <summary>Feed revision at which each session's last turn ended in an error report.</summary>
    readonly Dictionary<string, long> errors = new();

    /// <summary>Raised when a session's indicator changes; the list repaints its rows then.</summary>
    internal event Action<SessionView> Changed;

    public SessionIndicator For(SessionView view)
    {
        var live = SessionIndicator.From(view);
        // An error shows only while the session is idle and the feed has not moved past the
        // revision stamped when the error tail was read; any new feed row makes the stamp stale.
        return live.Kind == "idle" && view != null && errors.TryGetValue(view.Id, out var stamp) && stamp == view.FeedRevision
            ? new SessionIndicator("error") : live;
    }

    /// <summary>
    /// Keeps or drops the error report from the tail just read. Only a page that reaches the
    /// feed's last row is considered. True when the indicator changed and the list should
    /// repaint the row.
    /// </summary>
    internal bool ReadTail(SessionView view, FeedRow[] page)
    {
        // A page that stops short of the last row cannot tell how the turn ended, so the stamp is
        // left as it is.
        if (page.Length == 0 || page[^1].Index != view.Count - 1)
            return false;

        var before = For(view);
        // Rows of other kinds are skipped, so the error counts only when no agent or user row
        // follows the end row.
        var last = page.LastOrDefault(row => row.Kind is "end" or "agent" or "user");
        if (last is { Kind: "end", Status: "error" })
            errors[view.Id] = view.FeedRevision;
        else
            errors.Remove(view.Id);

        // Comparing the computed indicator, not the map, avoids repainting when a live activity
        // hides the error either way.
        if (before == For(view))
            return false;

        Changed?.Invoke(view);
        return true;
    }
}
