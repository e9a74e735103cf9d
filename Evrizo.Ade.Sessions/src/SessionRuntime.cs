/*
 * Drives one chat session against an agent process: it queues user messages, starts or resumes an
 * agent connection, sends prompts one at a time and folds the agent's streamed updates into the
 * session store. Public commands run one at a time through the `commands` semaphore. Every change
 * to the shared view happens under the caller-supplied `gate` lock, so publishers and background
 * callbacks see consistent state. Each connection gets a generation number, and prompt replies,
 * stream messages and the exit watcher ignore themselves once their captured epoch no longer
 * matches. Failures leave a retryable message and an error row, and queued work resumes when a
 * turn ends.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade.Sessions;

/// <summary>
/// Owns the runtime side of one session; `store` holds the persisted view and feed that the methods
/// below mutate.
/// </summary>
public sealed class SessionRuntime
{
    private SessionState store;
    private SessionEnvironment host;
    private Action<SessionView> onChanged;
    /// <summary>
    /// Lock object shared with the caller; every read-modify-write of the view, `tickets` and the
    /// echo sets happens inside it.
    /// </summary>
    private object gate;
    private string logLevel = "Information";
    private AgentRun? activeRun;
    private PendingMessage? lastMessage;
    /// <summary>
    /// Key of the first queued message found at recovery, which may already have reached the agent
    /// before the restart.
    /// </summary>
    private string? uncertainSubmissionKey;
    /// <summary>
    /// Id of the last user message the agent reported on resume; AdvanceAsync compares it with the
    /// uncertain key to avoid sending the same message twice.
    /// </summary>
    private string? lastSavedMessageId;
    /// <summary>
    /// Allows one command at a time; background continuations also enter through it, via
    /// AdvanceQueuedAsync and WatchAsync.
    /// </summary>
    private readonly SemaphoreSlim commands = new(1);
    /// <summary>
    /// Prompt requests still awaiting their reply, keyed by the pending message key.
    /// </summary>
    private readonly Dictionary<string, AcpRequest> tickets = [];
    /// <summary>
    /// The echo and the prompt reply can arrive in either order: an echo seen first is parked in
    /// `earlyEcho`, and a reply seen first parks its message id in `awaitingEcho`.
    /// </summary>
    private readonly HashSet<string> earlyEcho = [];
    private readonly HashSet<string> awaitingEcho = [];
    private IAgentConnection? connection;
    private bool deleted;
    /// <summary>
    /// Bumped on every connect, close and failure; callbacks whose captured epoch differs are stale
    /// and do nothing.
    /// </summary>
    private int generation;
    /// <summary>
    /// Time of the last message from the agent; AwaitResumeAsync uses it to tell a slow replay from
    /// a silent agent.
    /// </summary>
    private DateTime lastActivity;

    private CancellationToken stopping => host.Stopping;

    public SessionRuntime(SessionState state, SessionEnvironment environment, Action<SessionView> publish, object sync)
    {
        store = state;
        host = environment;
        onChanged = publish;
        gate = sync;
    }

    public SessionView View => store.View;
    public FeedJournal Feed => store.Feed;

    /// <summary>
    /// Builds a queue item with a fresh random key, flagged IsContinuation, that asks the agent to
    /// carry on with the unfinished task after a host restart.
    /// </summary>
    static PendingMessage Continuation() => new(
        Guid.NewGuid().ToString("N"),
        "Хост был перезапущен. Продолжи незавершённую задачу с последнего сохранённого шага. " +
        "Проверь результаты перед повтором действий.") { IsContinuation = true };

    /// <summary>
    /// Repairs the view after a host restart and returns true when queued work should be advanced.
    /// Archived sessions, sessions with a pending archive transfer and sessions with a failed
    /// connection are left untouched.
    /// </summary>
    public bool PrepareRecovery()
    {
        if (View.Archived || View.ArchiveTransferPending || View.FailedConnection is not null)
            return false;
        if (View.State == "idle" && View.Question is null && View.Pending.Count == 0)
        {
            // Nothing was in progress, so only the stored retry state is restored and nothing is
            // resumed.
            store.RestoreRetry();
            return false;
        }
        switch (View.State)
        {
            case "running" or "requires_action":
            // An open question means the interrupted turn was waiting on the user, whatever its
            // recorded state. For example, a "running" session with two queued items gets a
            // continuation in front, making three, then becomes idle and returns true.
            case var _ when View.Question is not null:
                View.Pending.Insert(0, Continuation());
                View.Question = null;
                View.State = "idle";
                break;
            default:
                // An idle session with a recorded error is not resumed automatically; the user has
                // to retry.
                if (View.Error is not null)
                    return false;
                // Idle with queued items: the head may or may not have been submitted before the
                // restart, so its key is remembered for the check in AdvanceAsync.
                uncertainSubmissionKey = View.Pending.FirstOrDefault()?.Key;
                break;
        }
        return View.Pending.Count > 0;
    }

    /// <summary>
    /// True while anything of a turn is outstanding: a history import, an unanswered prompt
    /// request, an unechoed message, or a view that is not idle, empty and free of questions.
    /// </summary>
    private bool HasUnfinishedTurn()
        => store.Importing || tickets.Count > 0 || awaitingEcho.Count > 0 ||
           View is not { State: "idle", Pending.Count: 0, Question: null };

    /// <summary>
    /// Removes an idle, disconnected session. Wait(0) does not block, so any running command makes
    /// this a no-op. Setting `deleted` makes later commands report not-found and stops publishing.
    /// </summary>
    public void TryExpireLocal(Action<SessionView> remove)
    {
        if (!commands.Wait(0))
            return;
        try
        {
            lock (gate)
            {
                if (deleted || View.ArchiveTransferPending || connection is not null || HasUnfinishedTurn())
                    return;
                remove(View);
                deleted = true;
            }
        }
        finally { commands.Release(); }
    }

    /// <summary>
    /// Archiving is refused during an unfinished turn. It replays any missing history and closes
    /// the agent before the transfer; unarchiving only transfers. A request for the current state
    /// is a no-op.
    /// </summary>
    public async Task ChangeArchiveAsync(bool archive, Func<SessionView, bool, Task> transfer)
    {
        await commands.WaitAsync();
        try
        {
            if (deleted)
                throw new KeyNotFoundException(AdeText.Get("SessionNotFound"));
            if (View.Archived == archive)
                return;
            if (archive)
            {
                lock (gate)
                    if (HasUnfinishedTurn()) throw new InvalidOperationException(AdeText.Get("WaitBeforeArchiving"));
                await ImportAsync();
                await CloseAsync();
            }
            await transfer(View, archive);
        }
        finally { commands.Release(); }
    }

    /// <summary>
    /// Runs one user command under the `commands` semaphore. Only "send" sets accepted, once its
    /// message is queued. Exceptions become a result instead of being thrown, and the view is
    /// always republished on the way out.
    /// </summary>
    public async Task<SessionCommandResult> ExecuteAsync(AdeCommand command)
    {
        await commands.WaitAsync();
        var accepted = false;
        try
        {
            if (deleted)
                return new(false, new KeyNotFoundException(AdeText.Get("TheSessionWasDeleted")));
            // release and shutdown on an archived session quietly do nothing; every other command
            // is rejected.
            if (View.Archived)
                return command.Action is "release" or "shutdown"
                    ? new(false)
                    : new(false, new InvalidOperationException(AdeText.Get("TheSessionIsArchived")));
            if (command.LogLevel is not null)
                logLevel = command.LogLevel;
            switch (command.Action)
            {
                case "model":
                    // Only records the model for the next turn; AdvanceAsync switches to it once
                    // no turn is in flight.
                    var choice = command.Choice ?? throw new ArgumentException(AdeText.Get("SelectAProvider"));
                    lock (gate)
                        View.Next = host.SelectModel(choice);
                    await AdvanceAsync();
                    break;
                case "send":
                    if (string.IsNullOrWhiteSpace(command.Text) && command.Attachments.Length == 0)
                        throw new ArgumentException(AdeText.Get("EmptyMessage"));
                    host.Resolve(View.Next ?? View.Choice);
                    var item = new PendingMessage(command.Key ?? throw new ArgumentException(AdeText.Get("MissingMessageKey")), command.Text ?? "")
                    {
                        Attachments = await store.Files.SaveAsync(command.Attachments, stopping)
                    };
                    lock (gate)
                    {
                        // A resend with an existing key is not queued twice but still counts as
                        // accepted.
                        if (View.Pending.All(p => p.Key != item.Key))
                            View.Pending.Add(item);
                        accepted = true;
                        Changed();
                    }
                    await AdvanceAsync();
                    break;
                case "retry":
                    host.Resolve(View.Next ?? View.Choice);
                    lock (gate)
                    {
                        PendingMessage? retry;
                        // A retry needs an idle session and a stored retry message; a given key
                        // must match it, so a stale retry button is refused.
                        if (View.State != "idle" || (retry = View.RetryMessage) is null
                            || command.Key is not null && command.Key != retry.Key)
                            return new(false, new InvalidOperationException(AdeText.Get("ThisRequestCanNoLongerBe")));
                        // Goes to the front so the retried message runs before anything queued
                        // after it.
                        if (View.Pending.All(p => p.Key != retry.Key))
                            View.Pending.Insert(0, retry);
                        ClearRetry();
                        View.FailedConnection = null;
                        View.Error = null;
                        Changed();
                    }
                    await AdvanceAsync();
                    break;
                case "answer":
                    await AnswerAsync(command);
                    break;
                case "editPending":
                    return EditPending(command);
                case "sendNow":
                    return await SendPendingNowAsync(command.Key!);
                case "withdraw":
                    if (command.Key is { } withdrawn)
                        await WithdrawAsync(withdrawn);
                    break;
                case "cancelBackground":
                    if (connection is null || command.Key is not { } taskId) break;
                    var parameters = Parameters();
                    parameters["taskId"] = taskId;
                    // Waits at most ten seconds for the agent to acknowledge the background
                    // cancellation.
                    await connection.Client.Request("session/cancel_background", parameters)
                        .Reply.WaitAsync(TimeSpan.FromSeconds(10), stopping);
                    break;
                case "cancel":
                    // The queue is emptied before notifying the agent, so the end of the cancelled
                    // turn finds nothing left to advance.
                    lock (gate)
                        View.Pending.Clear();
                    if (connection is not null)
                        await connection.Client.NotifyAsync("session/cancel", Parameters());
                    break;
                case "seen":
                    lock (gate)
                        if (View.Finished?.Row <= command.Offset) View.Finished = null;
                    break;
                case "open":
                    await ImportAsync();
                    break;
                case "release":
                case "shutdown":
                    await CloseAsync();
                    lock (gate)
                    {
                        View.Pending.Clear();
                        // release additionally revokes the allow-always permission policy.
                        if (command.Action == "release") View.AllowAlways = false;
                    }
                    break;
                default:
                    throw new ArgumentException(AdeText.Get("UnknownSessionCommand"));
            }
            return new(accepted);
        }
        catch (Exception ex)
        {
            // UnavailableModelException is returned to the caller without writing an error row or
            // retry state.
            if (ex is not UnavailableModelException)
                lock (gate)
                    Fail(ex);
            return new(accepted, ex);
        }
        finally
        {
            lock (gate)
                Changed();
            commands.Release();
        }
    }

    /// <summary>
    /// Publishing stops after deletion or once the host is stopping.
    /// </summary>
    private void Changed()
    {
        if (!deleted && !stopping.IsCancellationRequested)
            onChanged(View);
    }

    private JsonObject Parameters() => new() { ["sessionId"] = View.AgentId };

    /// <summary>
    /// Moves the queue forward by at most one prompt. It returns at once while a turn is in flight.
    /// It applies a pending model choice, replays history when the queue is empty, and otherwise
    /// connects and sends the head item.
    /// </summary>
    private async Task AdvanceAsync()
    {
        ModelChoice? next;
        lock (gate)
        {
            // A continuation at the head keeps the current model, so a recovered turn resumes on
            // the model it started with.
            next = View.Pending.FirstOrDefault()?.IsContinuation == true ? null : View.Next;
            if (View.State is "running" or "requires_action" || tickets.Count > 0 || awaitingEcho.Count > 0) return;
        }
        if (next is not null)
        {
            // Switching models needs a new agent process, so the current one is closed first.
            await CloseAsync();
            lock (gate) store.ApplyChoice(next);
        }

        PendingMessage? item;
        lock (gate)
        {
            item = View.Pending.FirstOrDefault();
            // A newly started item replaces any earlier failure offered for retry.
            if (item is not null) ClearRetry();
        }
        if (item is null)
        {
            await ImportAsync();
            return;
        }

        var run = host.Resolve(View.Choice) with { LogLevel = logLevel, AdeSource = View.Role == "coordinator" ? "coordinator" : "agent" };
        // Any difference in the resolved run, such as log level or model, means a new process; an
        // equal run reuses the open connection.
        if (connection is not null && run != activeRun)
            await CloseAsync();
        lastMessage = item;
        await ConnectAsync(run);
        // If the remembered uncertain message matches the last user message the agent saved, it
        // already went through before the restart. It is swapped for a continuation instead of
        // being sent a second time.
        if (item.Key == uncertainSubmissionKey && lastSavedMessageId is not null
            && View.AgentId is { } agentId
            && PromptIdentity.ForKey(agentId, item.Key) == lastSavedMessageId)
        {
            lock (gate)
            {
                View.Pending[0] = item = Continuation();
                lastMessage = item;
                Changed();
            }
        }
        uncertainSubmissionKey = null;
        var parameters = Parameters();
        // A retry of a stored message refers to it by id instead of sending the prompt text again.
        if (item.SourceMessageId is { } retry)
            parameters["retryMessageId"] = retry;
        else
            parameters["prompt"] = await store.Files.PromptAsync(item, stopping);
        parameters["idempotencyKey"] = item.Key;
        lock (gate)
        {
            // The request is created and registered under the lock, so an echo arriving in Receive
            // already sees a ticket in flight.
            var request = connection!.Client.Request("session/prompt", parameters);
            tickets[item.Key] = request;
            _ = ObservePromptAsync(item.Key, request, generation);
        }
    }

    /// <summary>
    /// Follows one prompt request to its end. On success it either pairs the returned message id
    /// with an early echo or waits for it. A user cancellation (-32800) drops the item unless a
    /// model switch is pending. Other errors are recorded through Fail. Results from a stale epoch
    /// are ignored.
    /// </summary>
    private async Task ObservePromptAsync(string key, AcpRequest request, int epoch)
    {
        try
        {
            var reply = await request.Reply;
            lock (gate)
            {
                if (epoch != generation) return;
                // When the echo was not seen yet, the id waits in `awaitingEcho`, which keeps
                // HasUnfinishedTurn and AdvanceAsync holding back until it arrives.
                if ((string?)reply["messageId"] is { } id && !earlyEcho.Remove(id))
                {
                    awaitingEcho.Add(id);
                    View.HasHistory = true;
                    View.State = "running";
                }
                View.Pending.RemoveAll(p => p.Key == key);
            }
        }
        catch (AcpException ex) when (ex.Code == -32800) // cancelled by the user, not a failed turn
        {
            lock (gate)
                if (epoch == generation && View.Next is null)
                    View.Pending.RemoveAll(p => p.Key == key);
        }
        catch (Exception ex)
        {
            lock (gate)
                if (epoch == generation)
                    Fail(ex);
        }
        finally
        {
            lock (gate)
            {
                if (epoch == generation)
                {
                    tickets.Remove(key);
                    Changed();
                    // The queue only moves on after a successful reply; a failed or cancelled
                    // prompt leaves it waiting for the user.
                    if (View.FailedConnection is null && (View.Next is not null || View.Pending.Count > 0)
                        && request.Reply.IsCompletedSuccessfully)
                        _ = ResumeAdvanceAsync();
                }
            }
        }
    }

    /// <summary>
    /// Task.Yield returns control to the caller, which holds `gate`, before the semaphore wait and
    /// AdvanceAsync run.
    /// </summary>
    private async Task ResumeAdvanceAsync()
    {
        await Task.Yield();
        await AdvanceQueuedAsync();
    }

    /// <summary>
    /// Entry point for advancing the queue from outside a command. It takes the command semaphore,
    /// skips deleted, archived or stopping sessions, and records errors on the view instead of
    /// throwing.
    /// </summary>
    public async Task AdvanceQueuedAsync()
    {
        await commands.WaitAsync();
        try
        {
            if (!deleted && !View.Archived && !stopping.IsCancellationRequested)
                await AdvanceAsync();
        }
        catch (Exception ex)
        {
            lock (gate) Fail(ex);
        }
        finally
        {
            lock (gate) Changed();
            commands.Release();
        }
    }

    /// <summary>
    /// Replays missing history by connecting with a catalog run on the "history-replay" model. The
    /// resume in ConnectAsync streams the history, and the connection is closed right after.
    /// </summary>
    private async Task ImportAsync()
    {
        if (!View.NeedsReplay) return;
        await ConnectAsync(AgentRun.Catalog with { Model = "history-replay", LogLevel = logLevel });
        await CloseAsync();
    }

    /// <summary>
    /// Starts an agent process and binds it to the session, resuming the stored agent session when
    /// there is one. Otherwise, or when resume fails with -32002 before any history exists, it
    /// creates a new session. On failure the connection is discarded and the generation bumped, so
    /// late messages from the dead process are ignored.
    /// </summary>
    private async Task ConnectAsync(AgentRun run)
    {
        if (connection is not null) return;
        activeRun = run;
        // Incremented before launch, so messages still arriving from the previous process no
        // longer match.
        var epoch = ++generation;
        lock (gate)
        {
            store.BeginGeneration();
            View.Error = View.FailedConnection = null;
        }
        var child = host.Launcher.Start(View.Project, run, message => Receive(epoch, message));
        connection = child;
        try
        {
            await child.Client.InitializeAsync().WaitAsync(stopping);
            var parameters = new JsonObject { ["cwd"] = View.Project };
            var resumed = View.AgentId is not null;
            lastSavedMessageId = null;
            if (resumed)
            {
                parameters["sessionId"] = View.AgentId;
                lock (gate)
                {
                    // Starts the silence window that AwaitResumeAsync measures.
                    lastActivity = DateTime.UtcNow;
                    if (View.NeedsReplay)
                    {
                        store.StartReplay();
                        // Asks the agent to replay the session from its start, which fills the
                        // feed while importing.
                        parameters["replayFrom"] = new JsonObject { ["type"] = "start" };
                    }
                }
                try
                {
                    var loaded = await AwaitResumeAsync(child.Client.Request("session/resume", parameters).Reply);
                    lastSavedMessageId = (string?)loaded["lastUserMessageId"];
                    lock (gate) View.HasHistory = true;
                }
                catch (AcpException ex) when (ex.Code == -32002 && !View.HasHistory)
                {
                    parameters.Remove("sessionId");
                    resumed = false;
                }
            }
            if (!resumed)
            {
                var response = await child.Client.Request("session/new", parameters).Reply.WaitAsync(TimeSpan.FromSeconds(30), stopping);
                lock (gate)
                {
                    View.AgentId = (string?)response["sessionId"] ?? throw new IOException(AdeText.Get("MissingSessionId"));
                    Changed();
                }
            }
            child.SessionBound(new AgentBinding(View.Id, View.AgentId!, epoch, run.LogLevel, resumed));
            // Watches for the process exiting; the epoch lets the watcher ignore exits caused by a
            // deliberate close.
            _ = WatchAsync(child, epoch);
        }
        catch (Exception ex)
        {
            lock (gate)
            {
                connection = null;
                generation++;
                store.EndReplay();
            }
            await child.DisposeAsync();
            // A process diagnostic replaces non-protocol errors as the message, with the original
            // kept as inner exception.
            if (!string.IsNullOrWhiteSpace(child.Diagnostic) && ex is not AcpException)
                throw new IOException(child.Diagnostic.Trim(), ex);
            throw;
        }
    }

    /// <summary>
    /// Waits for the resume reply in 30-second windows and times out only after 30 seconds with no
    /// message at all. For example, a replay that streams an update every few seconds keeps
    /// waiting, while a 30-second gap rethrows the timeout.
    /// </summary>
    private async Task<JsonObject> AwaitResumeAsync(Task<JsonObject> reply)
    {
        var silence = TimeSpan.FromSeconds(30);
        while (true)
        {
            try { return await reply.WaitAsync(silence, stopping); }
            catch (TimeoutException)
            {
                lock (gate)
                    if (DateTime.UtcNow - lastActivity >= silence) throw;
            }
        }
    }

    /// <summary>
    /// Handles every message from the agent process. Stale epochs are dropped. The message first
    /// settles user-message echoes, then goes into the store, and then may record a failure,
    /// auto-answer a permission request or resume the queue.
    /// </summary>
    private void Receive(int epoch, JsonObject message)
    {
        lock (gate)
        {
            if (epoch != generation || stopping.IsCancellationRequested) return;
            lastActivity = DateTime.UtcNow;
            var update = message["params"]?["update"];
            if ((string?)update?["sessionUpdate"] == "user_message" && (string?)update["messageId"] is { } echoed && tickets.Count > 0)
            {
                // Settles the echo against a reply that arrived first, or parks it until the reply
                // comes.
                if (!awaitingEcho.Remove(echoed)) earlyEcho.Add(echoed);
                if (View.AgentId is { } agentId && lastMessage is { } current
                    && PromptIdentity.ForKey(agentId, current.Key) == echoed) View.Pending.RemoveAll(item => item.Key == current.Key);
            }
            else if ((string?)update?["sessionUpdate"] == "user_message" && (string?)update["messageId"] is { } consumed)
                awaitingEcho.Remove(consumed);
            // AlreadyInFeed tells the store that the message being retried is already shown in the
            // feed.
            store.Receive(message, lastMessage?.AlreadyInFeed == true);
            // During a history import no failure handling, permission handling or publishing
            // happens.
            if (store.Importing)
                return;
            if ((string?)update?["sessionUpdate"] == "state_update" &&
                (string?)update!["state"] == "idle" && (string?)update["stopReason"] == "error")
            {
                // The retry copy gets a new key and is marked as already in the feed; an error
                // code of -32000 is passed on as access denied.
                var retry = lastMessage is null
                    ? null
                    : lastMessage with { Key = Guid.NewGuid().ToString("N"), AlreadyInFeed = true };
                RememberFailure(retry, (int?)update["error"]?["code"] == -32000);
            }
            if ((string?)message["method"] == "session/request_permission")
                ApplyPermissionPolicy();
            Changed();
            // A turn that ended idle with a stop reason resumes any queued work or pending model
            // switch.
            if (View.FailedConnection is null && (View.Next is not null || View.Pending.Count > 0) &&
                (string?)update?["state"] == "idle" && update?["stopReason"] is not null)
                _ = ResumeAdvanceAsync();
        }
    }

    /// <summary>
    /// Waits for the client to complete, then takes the command semaphore. A still-current epoch
    /// means the agent exited on its own, so the turn state is reset and an error is recorded. When
    /// a turn was active, the finished marker points at the last feed row with "error".
    /// </summary>
    private async Task WatchAsync(IAgentConnection child, int epoch)
    {
        try { await child.Client.Completion; }
        catch (Exception) { }
        await commands.WaitAsync();
        try
        {
            if (epoch != generation) return;
            connection = null;
            generation++;
            await child.DisposeAsync();
            lock (gate)
            {
                Fail(new IOException(AdeText.Get("AgentExited") + child.Diagnostic.Trim()));
                if (View.State != "idle" || View.Question is not null || tickets.Count > 0)
                    View.Finished = new(View.Project, View.Id, Feed.Count - 1, "error");
                store.EndReplay();
                store.ClearTasks();
                View.State = "idle";
                View.Question = null;
                tickets.Clear();
                awaitingEcho.Clear();
                earlyEcho.Clear();
                Changed();
            }
        }
        finally { commands.Release(); }
    }

    /// <summary>
    /// Records an error on the view and offers the queue head for retry. An end row is added only
    /// when the message differs from the current error, so repeated identical failures add one row.
    /// </summary>
    private void Fail(Exception ex)
    {
        if (View.Error != ex.Message)
            store.Note("end", ex.Message, "error");
        View.Error = ex.Message;
        var retry = View.Pending.FirstOrDefault();
        RememberFailure(retry, ex is AcpException { Code: -32000 });
    }

    private void ClearRetry()
    {
        View.RetryMessage = null;
        View.FailedRow = null;
    }

    /// <summary>
    /// Remembers what to retry and the feed row of the failure. When access is denied, it also
    /// records the failed connection and version, tags the last feed row with them if it is an
    /// "end" row, and reports them to the host.
    /// </summary>
    private void RememberFailure(PendingMessage? retry, bool accessDenied)
    {
        View.RetryMessage = retry;
        View.FailedRow = View.Count - 1;
        if (!accessDenied)
            return;
        View.FailedConnection = View.Choice?.Connection;
        View.FailedVersion = activeRun?.Version ?? 0;
        if (View.FailedRow >= 0 && Feed.Page(View.FailedRow.Value, 1).FirstOrDefault() is { Kind: "end" } row)
            Feed.Replace(row with { FailedConnection = View.FailedConnection, FailedProvider = View.Choice?.Provider });
        host.Reject(View.FailedConnection, View.FailedVersion);
    }

    /// <summary>
    /// Sends the user's answer to the open permission question. Answers for a question that is no
    /// longer current are dropped without error. A first allow-always turns the policy on and
    /// applies it at once.
    /// </summary>
    private async Task AnswerAsync(AdeCommand command)
    {
        var answer = command.Text;
        if (answer is not ("allow-once" or "allow-always" or "reject-once"))
            throw new ArgumentException(AdeText.Get("UnknownResponse"));
        Permission question;
        lock (gate)
        {
            if (View.Question is not { } current || current.Id != command.Key)
                return;
            question = current;
        }
        await connection!.Client.AnswerAsync(question.Id, answer);
        lock (gate)
            if (store.FinishPermission(question, answer) && answer == "allow-always" && !View.AllowAlways)
            {
                View.AllowAlways = true;
                ApplyPermissionPolicy();
            }
    }

    /// <summary>
    /// Auto-answers an open question while allow-always is set. It goes through ExecuteAsync in the
    /// background, so it waits for the command semaphore and does not run under the caller's lock.
    /// </summary>
    private void ApplyPermissionPolicy()
    {
        if (View.AllowAlways && View.Question is { } question)
            _ = ExecuteAsync(new(View.Project, "answer") { Key = question.Id, Text = "allow-always" });
    }

    private static SessionCommandResult NoLongerQueued()
        => new(false, new InvalidOperationException(AdeText.Get("NoLongerQueued")));

    /// <summary>
    /// Edits the text of a queued message. It refuses messages already sent, retries of a stored
    /// message, and edits that would leave neither text nor attachments. A matching retry message
    /// is updated too, so a later retry uses the new text.
    /// </summary>
    private SessionCommandResult EditPending(AdeCommand command)
    {
        lock (gate)
        {
            var index = View.Pending.FindIndex(item => item.Key == command.Key);
            if (index < 0 || tickets.ContainsKey(View.Pending[index].Key))
                return NoLongerQueued();
            var old = View.Pending[index];
            if (string.IsNullOrWhiteSpace(command.Text) && old.Attachments.Length == 0)
                return new(false, new ArgumentException(AdeText.Get("EmptyMessage")));
            if (old.SourceMessageId is not null) return NoLongerQueued();
            var edited = old with { Text = command.Text ?? "" };
            View.Pending[index] = edited;
            if (View.RetryMessage?.Key == edited.Key) View.RetryMessage = edited;
            return new(true);
        }
    }

    /// <summary>
    /// Moves a queued message to the front. While a turn runs, that turn is cancelled and Receive
    /// resumes the queue once the agent reports it idle. A prompt that was sent but has no running
    /// state yet is not interrupted.
    /// </summary>
    private async Task<SessionCommandResult> SendPendingNowAsync(string key)
    {
        bool busy;
        lock (gate)
        {
            var index = View.Pending.FindIndex(item => item.Key == key);
            if (index < 0 || tickets.ContainsKey(View.Pending[index].Key))
                return NoLongerQueued();
            busy = View.State is "running" or "requires_action";
            if (!busy && tickets.Count > 0)
                return new(false, new InvalidOperationException(AdeText.Get("WaitForTheCurrentTurnTo")));
            var item = View.Pending[index];
            host.Resolve(item.IsContinuation ? View.Choice : View.Next ?? View.Choice);
            View.Pending.RemoveAt(index);
            View.Pending.Insert(0, item);
            Changed();
        }
        if (busy && connection is not null)
            await connection.Client.NotifyAsync("session/cancel", Parameters());
        await AdvanceAsync();
        return new(true);
    }

    /// <summary>
    /// Drops a message from the queue and from the retry slot. If it was already sent, the agent is
    /// asked to cancel the request by id, and ObservePromptAsync handles the outcome.
    /// </summary>
    private async Task WithdrawAsync(string key)
    {
        AcpRequest? request;
        lock (gate)
        {
            View.Pending.RemoveAll(p => p.Key == key);
            if (View.RetryMessage?.Key == key) ClearRetry();
            tickets.TryGetValue(key, out request);
        }
        if (request is not null && connection is not null)
            await connection.Client.NotifyAsync("$/cancel_request", new JsonObject { ["requestId"] = request.Id });
    }

    /// <summary>
    /// Gives the agent up to eight seconds to close the session, ignoring any error, and then
    /// always resets the connection. The generation bump makes callbacks and the exit watcher of
    /// the old process stale before it is disposed.
    /// </summary>
    private async Task CloseAsync()
    {
        if (connection is not { } old) return;
        try
        {
            if (View.AgentId is not null)
                await old.Client.Request("session/close", Parameters()).Reply.WaitAsync(TimeSpan.FromSeconds(8));
        }
        catch (Exception) { }
        finally
        {
            lock (gate)
            {
                generation++;
                connection = null;
                View.Question = null;
                store.EndReplay();
                store.ClearTasks();
                View.State = "idle";
                tickets.Clear();
                earlyEcho.Clear();
                awaitingEcho.Clear();
            }
            await old.DisposeAsync();
        }
    }
}
