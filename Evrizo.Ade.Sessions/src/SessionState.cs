using System.Text.Json;
using System.Text.Json.Nodes;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade.Sessions;

/// <summary>
/// A session's in-memory state: its view, the durable feed under its directory and
/// the fold that reads the agent's updates into that feed.
/// </summary>
public sealed class SessionState
{
    AcpFeed fold;
    readonly string directory;
    decimal previousCost;
    bool previousUnknown;
    internal QueuedFiles Files { get; }

    public SessionView View { get; }
    /// <summary>The durable feed, under the session's directory or its imported history.</summary>
    public FeedJournal Feed { get; private set; }
    /// <summary>The feed a history load is writing away from the live one.</summary>
    AcpFeed? replay;
    /// <summary>The continuation beside the feed. Replacement is a second directory
    /// entry; the import never becomes current until its directory does.</summary>
    FeedImport? import;
    public bool Importing => import is not null;

    /// <param name="view">The session's view.</param>
    /// <param name="directory">The session's directory; its feed lives under it.</param>
    public SessionState(SessionView view, string directory)
    {
        View = view;
        ClearTasks();
        this.directory = directory;
        Files = new(directory);
        // A replay interrupted before it completed leaves its directory behind; it is discarded so
        // it can never be taken for history.
        FeedImport.Discard(Path.Combine(directory, "replaying"));
        var history = Path.Combine(directory, "imported");
        // A completed import, once moved to "imported", is the session's feed from then on, and
        // the directory's own feed is no longer read.
        Feed = new(Directory.Exists(history) ? history : directory);
        // History that exists on disk means the replay already happened; a view with history but
        // an empty feed still needs one.
        if (Directory.Exists(history))
            View.NeedsReplay = false;
        else if (View.HasHistory && Feed.Count == 0)
            View.NeedsReplay = true;
        // The fold is opened last, so the view's count and last message time come from whichever
        // feed was chosen.
        fold = OpenFeed();
    }

    AcpFeed OpenFeed()
    {
        // The view's count and clock are reset from the feed each time a fold is opened, so they
        // follow a feed swap.
        View.Count = Feed.Count;
        View.LastMessageUtc = Feed.ReadLastMessageUtc();
        return new AcpFeed(Feed);
    }

    internal void ClearTasks()
    {
        View.CurrentTask = null;
        View.BackgroundTasks = [];
    }

    /// <summary>Offers the feed's last failed turn for retry, unless one is already
    /// offered, the session has no agent, shows an error or still needs its history.</summary>
    internal void RestoreRetry()
    {
        // A retry already offered is kept as it is rather than being replaced by a new one with a
        // different id.
        if (View.RetryMessage is not null || View.AgentId is null || View.Error is not null || View.NeedsReplay)
            return;
        // A failed turn without a non-empty key cannot be tied back to its source message, so
        // nothing is offered.
        if (Feed.ReadFailedTurn() is not { } failed || failed.Item2.Key is not { Length: > 0 } key)
            return;
        // A failed row already recorded in the view must be this same row; a different one means
        // the feed's failure is not the one the view knows.
        if (View.FailedRow is { } row && row != failed.Item1)
            return;
        View.RetryMessage = new PendingMessage(Guid.NewGuid().ToString("N"), failed.Item2.Text)
        {
            AlreadyInFeed = true,
            SourceMessageId = key,
        };
        View.FailedRow = failed.Item1;
    }

    /// <summary>A turn begins: the total it is judged by is the one that stood before.</summary>
    public void BeginGeneration()
    {
        // A missing cost counts as zero, so the first turn's reported total is taken as the whole
        // cost.
        previousCost = View.Cost ?? 0;
        previousUnknown = View.UnknownCost;
    }

    /// <summary>Begins importing a replayed history into a directory of its own. The
    /// current feed stands until the import is complete and moved into place; a stale
    /// import directory is discarded first.</summary>
    public void StartReplay()
    {
        // Any import still open is closed before its directory is discarded.
        EndReplay();
        var replaying = Path.Combine(directory, "replaying");
        FeedImport.Discard(replaying);
        // Discard left something behind, or the path is a link; writing the import through it is
        // refused.
        if (Path.Exists(replaying) || new DirectoryInfo(replaying).LinkTarget is not null)
            throw new IOException(AdeText.Get("TheHistoryImportDirectoryIsIn"));
        import = new(replaying);
        replay = new AcpFeed(import);
    }

    public void EndReplay()
    {
        replay = null;
        import?.Dispose();
        import = null;
    }

    /// <summary>
    /// Puts the choice into the header and into the record, so what the coordinator
    /// describes is what was done and the conversation says when it changed. A
    /// repeated choice is not noted twice.
    /// </summary>
    internal void ApplyChoice(ModelChoice next)
    {
        ModelChoice previous = View.Choice;
        View.Choice = next;
        View.Next = null; // already used, whether it scheduled a restart or was denied one
        View.FailedConnection = null;
        View.Error = null;
        // A choice with no history yet, or with history still to be replayed, changes the header
        // only, so no row lands ahead of the imported conversation.
        if (previous == next || !View.HasHistory || View.NeedsReplay)
            return;
        // Only the effort differs, e.g. the same provider and model going from one effort to
        // another, so only the effort is noted.
        if (previous is not null && previous with { Effort = next.Effort } == next)
            Note("effort", next.Effort ?? ModelChoice.DefaultEffortLabel);
        else Note("model", $"{next.Provider} / {next.Model}"
            + (next.Effort is { } effort ? $" · {effort}" : ""));
    }

    public int Note(string kind, string text, string? status = null)
    {
        var row = Feed.Append(new FeedRow(kind, text) { Status = status });
        // The count is refreshed after every append, so the view always matches the feed length.
        View.Count = Feed.Count;
        return row;
    }

    // -- messages in ------------------------------------------------------------

    /// <param name="userAlreadyShown">true when the coordinator has already put the
    /// user's words into the feed, as a sent message does, so the agent repeating
    /// them as a "user_message" update is not folded in twice.</param>
    public void Receive(JsonObject message, bool userAlreadyShown = false)
    {
        if (message["params"] is not JsonObject pars) return;
        switch ((string?)message["method"])
        {
            case "session/update":
                if (pars["update"] is JsonObject update)
                {
                    if (replay is not null)
                    {
                        // A history import's own conversation being streamed by the
                        // agent, not this session's to show.
                        if ((string?)update["sessionUpdate"] != "replay_complete") replay.Apply(update);
                        else
                        {
                            // Cleared first, so the updates that follow go to this session's own
                            // fold again.
                            replay = null;
                            var replaying = Path.Combine(directory, "replaying");
                            var history = Path.Combine(directory, "imported");
                            // What this session already recorded follows the imported
                            // history, page by page.
                            for (var row = 0; row < Feed.Count; row += 50)
                                foreach (var entry in Feed.Page(row, 50)) import!.Append(entry);
                            import!.Complete();
                            // The import is disposed before its directory is moved, and the feed
                            // is reopened on the new path; the old feed is left as it was on disk.
                            EndReplay(); Directory.Move(replaying, history); Feed = new(history);
                            // The fold is rebuilt on the new feed, so row indices and the clock
                            // come from the imported history onward.
                            fold = OpenFeed(); View.NeedsReplay = false;
                        }
                    }
                    else Update(update, userAlreadyShown);
                }
                break;
            case "session/request_permission":
                if ((string?)message["id"] is { } id && pars["subject"] is JsonObject subject)
                {
                    var command = (string?)subject["command"] ?? "";
                    // A request with no working directory is taken to be in the session's project.
                    var cwd = (string?)subject["cwd"] ?? View.Project;
                    var action = (string?)pars["description"] ?? "";
                    // The question keeps the index of its feed row, which FinishPermission later
                    // settles.
                    View.Question = new(id, command, cwd, action,
                        Note("permission", $"{command}\n{cwd}\n{action}"));
                    View.State = "requires_action";
                }
                break;
            case "$/cancel_request":
                // The agent withdrew the question it asked.
                if (View.Question is { } question && question.Id == (string?)pars["requestId"])
                    FinishPermission(question, "withdrawn");
                break;
        }
    }

    /// <summary>
    /// Closes a still-open permission question with the given outcome: its row in the
    /// feed takes the outcome as its status and the view no longer shows it. False when
    /// the question's row was already settled.
    /// </summary>
    internal bool FinishPermission(Permission question, string outcome)
    {
        // The question's row must still be in the feed; Single throws if the page holds no row.
        var row = Feed.Page(question.Row, 1).Single();
        // Only once: a second call finding the question already settled leaves it be.
        if (row.Status is not null) return false;
        Feed.Replace(row with { Status = outcome });
        if (View.Question == question) View.Question = null;
        return true;
    }

    public void Update(JsonObject update, bool userAlreadyShown = false)
    {
        switch ((string?)update["sessionUpdate"])
        {
            case "background_task" when (string?)update["taskId"] is { } id:
                // Any earlier entry with the same id is dropped first, so a task appears at most
                // once and an inactive one vanishes.
                var remaining = View.BackgroundTasks.Where(task => task.Id != id);
                View.BackgroundTasks = (bool?)update["active"] == true
                    ? remaining.Append(new(id, (string?)update["command"] ?? id)).ToArray()
                    : remaining.ToArray();
                break;
            case "state_update":
                View.State = (string?)update["state"] ?? View.State;
                if (View.State == "idle")
                    View.CurrentTask = null;
                if (View.State != "requires_action")
                    View.Question = null; // withdrawn or answered elsewhere
                // An end with a reason is recorded as what happened.
                if (View.State == "idle" && (string?)update["stopReason"] is { } stopReason)
                {
                    // The error message is preferred as the row's text; the stop reason is kept as
                    // its status either way.
                    var reason = (string?)update["error"]?["message"] ?? stopReason;
                    var row = Note("end", reason, stopReason);
                    View.Finished = new(View.Project, View.Id, row, stopReason);
                }
                break;
            case "usage_update":
                if ((int?)update["used"] is { } used)
                {
                    View.ContextUsed = used;
                    // Every report is added up, so this grows with each usage update rather than
                    // holding the latest figure.
                    View.ObservedInputEstimate += used;
                }
                // Reported, so a provider resizing its window is believed rather than the catalog's one.
                View.ContextSize = (int?)update["size"] ?? View.ContextSize;
                if (update.ContainsKey("cost"))
                {
                    // Unknown poisons only this turn, and the event is the whole
                    // turn's total: a known figure after an unknown one repairs
                    // the flag rather than setting the turn on fire.
                    var amount = (decimal?)update["cost"]?["amount"];
                    View.UnknownCost = previousUnknown || amount is null;
                    // E.g. 1.20 before the turn and a reported 0.30 gives 1.50; a later report of
                    // 0.40 in the same turn gives 1.60, not 1.90.
                    View.Cost = View.UnknownCost ? null : previousCost + amount;
                }
                break;
            case "session_info_update":
                // The agent titles a session in its own words. A session a coordinator
                // manages is named and described before the first prompt, so nothing the
                // agent volunteers may overwrite that.
                if (View.Role != "coordinator" && !View.ManagedByCoordinator)
                    View.Title = (string?)update["title"] ?? View.Title;
                break;
            default:
                // The user's own words become the current task while the agent runs.
                if ((string?)update["sessionUpdate"] == "user_message")
                {
                    View.CurrentTask = AcpFeed.Content(update);
                    View.HasHistory = true;
                    View.State = "running";
                    // A message the coordinator already put in the feed still updates the task and
                    // state, but is not folded in again.
                    if (userAlreadyShown) break;
                }
                // An update the fold produced nothing from leaves the clock be.
                if (fold.Apply(update, DateTimeOffset.UtcNow) is { } when)
                    View.LastMessageUtc = when;
                // The count is read back from the feed, since the fold may write any number of
                // rows.
                View.Count = Feed.Count;
                break;
        }
    }
}
