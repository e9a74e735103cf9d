/*
 * Wraps a saved session as a history list row, turning its preview outcome string into success,
 * warning or error flags and deriving a display project name and date label.
 */
using System.IO;

using Evrizo.Shared.Ade;

namespace Evrizo.Ade;

public sealed record HistoryRow(SavedSession Session)
{
    public bool IsSuccess => this.Session.PreviewOutcome == "end_turn";

    public bool IsWarning => this.Session.PreviewOutcome is "cancelled" or "max_turn_requests" or "max_tokens" or "permission";

    public bool IsError => this.Session.PreviewOutcome == "error";

    /// <summary>
    /// Trailing separators are trimmed first so a project path like "/src/app/" yields "app" rather
    /// than an empty name.
    /// </summary>
    public string ProjectName => Path.GetFileName(Path.TrimEndingDirectorySeparator(this.Session.Project));

    public string DateLabel => this.Session.LastActivityUtc is { } value
        ? value.LocalDateTime is var local && (DateTime.Today - local.Date).Days is 0
            ? AdeText.Format("TodayAt", local)
            : (DateTime.Today - local.Date).Days is 1
                ? AdeText.Format("YesterdayAt", local)
                : local.ToString("g")
        : AdeText.Get("UnknownDate");
}
