/*
 * Keeps provider connection keys and the coordinator feature's per-project state, and drives the
 * coordinator session through an event inbox. Provider keys live in a key store: an in-memory
 * dictionary, or the platform secret store under a prefixed name. ConnectionStorage writes the
 * connection list to providers.json and records each key-slot change in a separate JSON file
 * before touching keys or the snapshot. CoordinatorMemoryStore maps each project path to a hashed
 * directory holding instructions.md and memory.md. CoordinatorRuntime turns flow and session
 * notifications, scheduled check-ins and commands into inbox rows, then debounces per project and
 * sends one batched prompt when the coordinator session is idle.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evrizo.Infrastructure.Local;
using Evrizo.Secrets;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade.Host;

/// <summary>In-memory connection keys used when no platform store is supplied (tests).</summary>
public sealed class MemoryConnectionKeys : IConnectionKeys
{
    /// <summary>
    /// Shared between threads, hence the concurrent dictionary; entries are keyed by slot id.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> values = new();

    /// <inheritdoc />
    public string? Read(string id) => values.GetValueOrDefault(id);

    /// <inheritdoc />
    public void Write(string id, string? key)
    {
        // A null key means the slot is cleared, so removal stands in for writing null; removing an
        // absent id does nothing.
        if (key is null)
        {
            values.TryRemove(id, out _);
        }
        else
        {
            values[id] = key;
        }
    }
}

/// <summary>Connection keys in the per-user platform store.</summary>
internal sealed class PlatformConnectionKeys(IPlatformSecretStore store) : IConnectionKeys
{
    /// <summary>
    /// Every slot id is prefixed here so all of these keys share one naming scheme in the per-user
    /// store.
    /// </summary>
    private static string Name(string id) => "ade-connection-" + id;

    /// <inheritdoc />
    public string? Read(string id) => store.Resolve(Name(id));

    /// <inheritdoc />
    public void Write(string id, string? key)
    {
        if (key is null)
        {
            store.Delete(Name(id));
        }
        else
        {
            store.Store(Name(id), key);
        }
    }
}

/// <summary>Provider connection storage and the non-atomic key/snapshot transaction.</summary>
internal sealed partial class ConnectionStorage
{
    /// <summary>
    /// Path of providers.json, the committed connections snapshot.
    /// </summary>
    private readonly string file;
    /// <summary>
    /// Path of provider-key-change.json, which records the old and new key slot of a change that is
    /// in progress.
    /// </summary>
    private readonly string transaction;
    private readonly IConnectionKeys keys;

    /// <summary>Latest committed connections.</summary>
    public ProviderState State { get; private set; }

    /// <summary>
    /// Loads the committed snapshot and then settles any key change left in the transaction file,
    /// so State is usable once construction returns.
    /// </summary>
    public ConnectionStorage(string root, IConnectionKeys keys)
    {
        file = Path.Combine(root, "providers.json");
        transaction = Path.Combine(root, "provider-key-change.json");
        this.keys = keys;
        // Both files are passed to DiscardUnfinishedWrites before anything is read from them.
        AtomicJsonFile.DiscardUnfinishedWrites(file);
        AtomicJsonFile.DiscardUnfinishedWrites(transaction);
        // A missing file gives an empty ProviderState, but a file that exists and cannot be read
        // throws IOException instead of silently starting empty.
        State = File.Exists(file)
            ? AtomicJsonFile.TryRead<ProviderState>(file)
              ?? throw new IOException(AdeText.Get("TheConnectionsFileIsDamaged"))
            : new ProviderState();
        // keepCurrent is true here, unlike the two calls in Write, so leftover work from an
        // earlier run is finished differently at startup than during a write.
        FinishKeyChange(keepCurrent: true);
    }

    /// <summary>The key stored in the connection's slot, or null when it has none.</summary>
    public string? ReadKey(ProviderConnection connection) =>
        connection.KeySlot is { } slot ? keys.Read(slot) : null;

    /// <summary>Publishes connections and reconciles key material across the crash window.</summary>
    public void Write(
        ProviderState updated,
        ProviderConnection? old = null,
        ProviderConnection? replacement = null,
        string? key = null)
    {
        // Only the key slots of the old and replacement connections matter; other changes to them
        // do not start a key transaction.
        KeyChange change = new(old?.KeySlot, replacement?.KeySlot);
        // Equal slots, including both null, need no key work, so the snapshot is published
        // directly. For example, renaming a connection whose slot stays the same skips the
        // transaction file.
        if (change.Old == change.New)
        {
            Publish(updated);
            return;
        }
        // Any change still recorded from an earlier write is finished first, before this change
        // overwrites the transaction file.
        FinishKeyChange(keepCurrent: false);
        // The change is recorded before the key is written or the snapshot published, so a crash
        // between those steps leaves a record for the constructor to act on.
        AtomicJsonFile.Write(transaction, change);
        try
        {
            if (change.New is { } slot)
            {
                // A new slot requires key material; a null key throws after the transaction file
                // is written, and the finally block still runs.
                keys.Write(slot, key ?? throw new InvalidOperationException(AdeText.Get("MissingKey")));
            }
            // When the replacement has no slot (removing a keyed connection), no key is written
            // and only the snapshot is published.
            Publish(updated);
        }
        finally
        {
            // Runs whether the key write or publish succeeded or threw, so the recorded change is
            // handled on every exit path.
            FinishKeyChange(keepCurrent: false);
        }
    }

    private void Publish(ProviderState updated)
    {
        AtomicJsonFile.Write(file, updated);
        State = updated;
    }

    /// <summary>
    /// Serialized as the transaction file's content: the slot being replaced and the slot being
    /// introduced, either of which may be null.
    /// </summary>
    private sealed record KeyChange(string? Old, string? New);
}

// Coordinator Memory

/// <summary>Per-project office memory directory: instructions + memory files.</summary>
public sealed class CoordinatorMemoryStore
{
    private readonly string baseDir;

    public CoordinatorMemoryStore(string root)
    {
        // All project directories live under root/coordinators.
        baseDir = Path.Combine(root, "coordinators");
    }

    /// <summary>Resolve the memory directory for a project path.</summary>
    public string DirectoryFor(string project)
    {
        // The full path is trimmed of its trailing separator, so "/work/app/" and "/work/app" map
        // to the same directory.
        string full = Path.GetFullPath(project);
        var trimmed = Path.TrimEndingDirectorySeparator(full);
        // On Windows the key is lowercased, so "C:\Work\App" and "c:\work\app" share one
        // directory; elsewhere case is kept.
        string key = OperatingSystem.IsWindows() ? trimmed.ToLowerInvariant() : trimmed;
        // The SHA-256 of the UTF-8 key is hex-encoded and cut to its first 16 characters (8
        // bytes), then lowercased, giving a fixed-length directory name whatever the path's length
        // or characters.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..16].ToLowerInvariant();
        return Path.Combine(baseDir, hash);
    }

    public string InstructionsPath(string project) =>
        Path.Combine(DirectoryFor(project), "instructions.md");

    public string MemoryPath(string project) =>
        Path.Combine(DirectoryFor(project), "memory.md");

    public string ReadInstructions(string project) => ReadFile(InstructionsPath(project));

    public string ReadMemory(string project) => ReadFile(MemoryPath(project));

    public void WriteInstructions(string project, string text) =>
        WriteFile(InstructionsPath(project), text);

    public void WriteMemory(string project, string text) =>
        WriteFile(MemoryPath(project), text);

    /// <summary>
    /// A missing file reads as an empty string, so a project with no instructions or memory yet
    /// behaves like one with empty files.
    /// </summary>
    private static string ReadFile(string path) =>
        File.Exists(path) ? File.ReadAllText(path) : "";

    private static void WriteFile(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The directory is created on demand, null text is written as an empty file, and UTF-8 is
        // written without a byte-order mark.
        File.WriteAllText(path, text ?? "", new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }
}

// Coordinator Runtime

/// <summary>
/// Coordinator runtime: event queue, idle-gated check-in dispatch, flow/session
/// watch notifications, and scheduled check-ins. One managed coordinator session
/// per project (created on demand).
/// </summary>
public sealed class CoordinatorRuntime : IAsyncDisposable
{
    private readonly AutomationDatabase db;
    private readonly CoordinatorMemoryStore memory;
    private readonly ICoordinatorHost host;
    private readonly Action<string, Exception>? failure;
    private readonly TimeSpan batchDelay;
    /// <summary>
    /// One pending debounce timer per project; replacing an entry cancels the earlier timer, so
    /// only the latest event in a burst triggers dispatch.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> batchTimers = new(Evrizo.Infrastructure.Local.AdePaths.PathComparer);
    /// <summary>
    /// One single-slot semaphore per project, so dispatches for one project never overlap while
    /// different projects proceed in parallel.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> projectGates = new(Evrizo.Infrastructure.Local.AdePaths.PathComparer);
    /// <summary>
    /// Set by DisposeAsync; the event entry points and ScheduleDispatch return early once it is
    /// set.
    /// </summary>
    private bool disposed;

    public CoordinatorRuntime(AutomationDatabase db, CoordinatorMemoryStore memory, ICoordinatorHost host,
        Action<string, Exception>? failure = null)
        : this(db, memory, host, TimeSpan.FromSeconds(3), failure)
    {
    }

    /// <summary>
    /// batchDelay is how long ScheduleDispatch waits for more events before dispatching; the other
    /// constructor uses three seconds, and zero or less dispatches without waiting.
    /// </summary>
    public CoordinatorRuntime(AutomationDatabase db, CoordinatorMemoryStore memory, ICoordinatorHost host, TimeSpan batchDelay,
        Action<string, Exception>? failure = null)
    {
        this.db = db;
        this.memory = memory;
        this.host = host;
        this.batchDelay = batchDelay;
        this.failure = failure;
    }

    /// <summary>Raised when coordinator state changes (for badge refresh).</summary>
    public event Action? Changed;

    /// <summary>Optional flow-distillation drafts store.</summary>
    public FlowDraftStore? Drafts { get; init; }

    // Query

    /// <summary>Coordinator config + current runtime state for a project.</summary>
    public CoordinatorView Snapshot(string project)
    {
        // The database row is combined with the live pending-inbox count and the current contents
        // of the instructions and memory files.
        string resolved = Normalize(project);
        CoordinatorView view = db.GetCoordinator(resolved);
        return view with
        {
            PendingInboxCount = db.CountPendingInbox(resolved),
            Instructions = memory.ReadInstructions(resolved),
            Memory = memory.ReadMemory(resolved),
            MemoryPath = memory.MemoryPath(resolved)
        };
    }

    // Event Ingress (watch notifications)

    /// <summary>Watched flow run finished; enqueue an idle-gated result event per policy.</summary>
    public void OnFlowCompleted(FlowRunView run)
    {
        if (disposed) return;
        // A run started by the coordinator is dropped unless it asked to notify, so the
        // coordinator is not woken by its own flow runs.
        if (run.TriggerSource == "coordinator" && !run.NotifyCoordinator)
        {
            return; // guarded against re-entrant loop unless explicitly notified
        }
        string project = Normalize(run.Project);
        string policy = db.GetWatchPolicy(project, run.FlowPath);
        // NotifyCoordinator bypasses the project's watch policy; otherwise the policy for this
        // flow path decides.
        if (!run.NotifyCoordinator && !MatchesWatchPolicy(policy, run))
        {
            return;
        }

        // The flow path is made relative to the project and the result preview is capped at 2000
        // characters plus an ellipsis, keeping each event row small.
        var payload = new
        {
            flowPath = Path.GetRelativePath(project, run.FlowPath),
            flowName = run.FlowName,
            runId = run.RunId,
            state = run.State,
            trigger = run.TriggerSource,
            elapsedMs = run.ElapsedMs,
            failedNodeId = run.FailedNodeId,
            error = run.Error,
            hasResult = run.HasResult,
            outputPreview = Truncate(run.ResultJson, 2000)
        };
        string json = JsonSerializer.Serialize(payload);
        // The event is persisted before dispatch is scheduled, so it survives until a later
        // dispatch sends it even if this one returns early.
        db.EnqueueInbox(project, "flow_result", json);
        Changed?.Invoke();
        // This only arms the debounce timer; delivery happens later on a background task.
        ScheduleDispatch(project);
    }

    /// <summary>A watched managed session turn finished; enqueue result event.</summary>
    public void OnManagedSessionFinished(SessionView view, string outcome, string? lastReply)
    {
        if (disposed) return;
        string project = Normalize(view.Project);
        var payload = new
        {
            sessionId = view.Id,
            title = view.Title,
            outcome,
            error = view.Error,
            lastReply = Truncate(lastReply, 3000)
        };
        string json = JsonSerializer.Serialize(payload);
        db.EnqueueInbox(project, "session_finished", json);
        Changed?.Invoke();
        ScheduleDispatch(project);
    }

    /// <summary>
    /// The user clicked Take Over on a coordinator-owned worker session. Wake the
    /// coordinator so it can learn the session is detached and stop interfering.
    /// </summary>
    public void OnManagedSessionDetached(SessionView view)
    {
        if (disposed) return;
        string project = Normalize(view.Project);
        // reason is fixed to user_took_over, which the prompt's closing guidance tells the
        // coordinator to treat as a signal to stop tracking the session.
        var payload = new { sessionId = view.Id, title = view.Title, reason = "user_took_over" };
        string json = JsonSerializer.Serialize(payload);
        db.EnqueueInbox(project, "session_detached", json);
        Changed?.Invoke();
        ScheduleDispatch(project);
    }

    /// <summary>Scheduled check-in is due (scheduler thread). Enqueue checkin event and try dispatch.</summary>
    public void OnCheckInDue(string project)
    {
        if (disposed) return;
        string resolved = Normalize(project);
        // dueUtc records when the event was queued, not the scheduled time.
        var payload = new { kind = "scheduled_checkin", dueUtc = DateTimeOffset.UtcNow };
        string json = JsonSerializer.Serialize(payload);
        db.EnqueueInbox(resolved, "checkin", json);
        Changed?.Invoke();
        ScheduleDispatch(resolved);
    }

    /// <summary>Coordinator session went idle; retry dispatch for queued events.</summary>
    public void OnSessionIdle(string project)
    {
        if (disposed) return;
        string resolved = Normalize(project);
        // Nothing is scheduled when the inbox is empty, so an idle session with no queued events
        // starts no timer.
        if (db.CountPendingInbox(resolved) > 0)
        {
            ScheduleDispatch(resolved);
        }
    }

    // Commands (ADE IPC)

    /// <summary>Handle a coordinator-* ADE command and return the reply.</summary>
    public async Task<CommandReply> ExecuteAsync(AdeCommand command)
    {
        // The project is normalized once here, so every action receives the same full path with no
        // trailing separator.
        string project = Normalize(command.Project);
        switch (command.Action)
        {
            case "coordinator-open":
                return await OpenAsync(project).ConfigureAwait(false);
            case "coordinator-update":
                {
                    CoordinatorView config = command.CoordinatorConfig
                        ?? throw new ArgumentException("Coordinator config is required.");
                    return await UpdateAsync(project, config).ConfigureAwait(false);
                }
            case "coordinator-clear-session":
                return await ClearSessionAsync(project).ConfigureAwait(false);
            case "coordinator-run-now":
                return await RunNowAsync(project).ConfigureAwait(false);
            default:
                // Any action not listed above throws ArgumentException rather than returning an
                // error reply.
                throw new ArgumentException(AdeText.Get("UnknownFlowCommand"));
        }
    }

    /// <summary>Whether a reply text ends with the silent [QUIET] marker.</summary>
    public static bool IsQuietReply(string? text) =>
        !string.IsNullOrWhiteSpace(text)
        && text.TrimEnd().EndsWith("[QUIET]", StringComparison.OrdinalIgnoreCase);

    // Actions

    private async Task<CommandReply> OpenAsync(string project)
    {
        string id = await EnsureSessionAsync(project).ConfigureAwait(false);
        return new CommandReply { Id = id, Coordinator = Snapshot(project) };
    }

    private async Task<CommandReply> UpdateAsync(string project, CoordinatorView config)
    {
        // A null or blank spec becomes an empty string, which clears both the schedule and the
        // next check-in time.
        string spec = (config.CheckInSpec ?? "").Trim();
        DateTimeOffset? nextCheckIn = null;
        if (spec.Length > 0)
        {
            // The spec is validated before anything is saved, so an invalid schedule throws and
            // leaves the stored coordinator unchanged.
            if (!ScheduleParser.TryComputeNext(spec, DateTimeOffset.UtcNow, out DateTimeOffset next, out string? error))
            {
                throw new ArgumentException(error ?? "Invalid check-in schedule.");
            }
            // A valid spec on a disabled office is stored, but its next check-in time stays null.
            if (config.Enabled)
            {
                nextCheckIn = next;
            }
        }

        CoordinatorView current = db.GetCoordinator(project);
        string? sessionId = current.SessionId;
        // Only materialize a managed session when the office is enabled; disabling
        // an office never creates new coordinator sessions.
        if (config.Enabled && (string.IsNullOrEmpty(sessionId) || host.GetSession(sessionId) is not { Archived: false }))
        {
            sessionId = await host.CreateSessionAsync(project).ConfigureAwait(false);
        }

        // Only the enabled flag, session, schedule and next check-in time are taken from the
        // request; other stored fields such as AutomationPaused are kept from the current row.
        CoordinatorView updated = current with
        {
            Enabled = config.Enabled,
            SessionId = sessionId,
            CheckInSpec = spec,
            NextCheckInUtc = nextCheckIn
        };
        db.SaveCoordinator(updated);
        // Null instructions or memory leave the existing file untouched, while an empty string
        // overwrites it with an empty file.
        if (config.Instructions is not null)
        {
            memory.WriteInstructions(project, config.Instructions);
        }
        if (config.Memory is not null)
        {
            memory.WriteMemory(project, config.Memory);
        }
        Changed?.Invoke();
        // Events queued while the office was off are dispatched once it is enabled.
        if (updated.Enabled && !updated.AutomationPaused && db.CountPendingInbox(project) > 0)
        {
            ScheduleDispatch(project);
        }
        return new CommandReply { Id = sessionId, Coordinator = Snapshot(project) };
    }

    private async Task<CommandReply> ClearSessionAsync(string project)
    {
        CoordinatorView current = db.GetCoordinator(project);
        string? oldId = current.SessionId;
        if (!string.IsNullOrEmpty(oldId))
        {
            await host.ArchiveOrRemoveSessionAsync(oldId).ConfigureAwait(false);
        }
        // A new session is created even when the office is disabled, unlike in UpdateAsync.
        string newId = await host.CreateSessionAsync(project).ConfigureAwait(false);
        db.SaveCoordinator(current with { SessionId = newId });
        Changed?.Invoke();
        return new CommandReply { Id = newId, Coordinator = Snapshot(project) };
    }

    private async Task<CommandReply> RunNowAsync(string project)
    {
        await EnsureSessionAsync(project).ConfigureAwait(false);
        CoordinatorView current = db.GetCoordinator(project);
        // Running now on a disabled office enables it, because DispatchInboxAsync returns without
        // sending while Enabled is false.
        if (!current.Enabled)
        {
            db.SaveCoordinator(current with { Enabled = true });
        }
        var payload = new { kind = "manual_checkin", dueUtc = DateTimeOffset.UtcNow };
        string json = JsonSerializer.Serialize(payload);
        db.EnqueueInbox(project, "checkin", json);
        // This dispatch runs directly with ignorePause true, so a manual check-in bypasses both
        // the debounce delay and a paused automation.
        await DispatchInboxAsync(project, ignorePause: true).ConfigureAwait(false);
        Changed?.Invoke();
        // The coordinator is read again because EnsureSessionAsync or the dispatch may have
        // replaced the session id.
        return new CommandReply { Id = db.GetCoordinator(project).SessionId, Coordinator = Snapshot(project) };
    }

    private async Task<string> EnsureSessionAsync(string project)
    {
        CoordinatorView current = db.GetCoordinator(project);
        string? sessionId = current.SessionId;
        // A stored session is reused only if the host still knows it and it is not archived;
        // otherwise a replacement is created and saved.
        if (!string.IsNullOrEmpty(sessionId) && host.GetSession(sessionId) is { Archived: false })
        {
            return sessionId;
        }
        string created = await host.CreateSessionAsync(project).ConfigureAwait(false);
        db.SaveCoordinator(current with { SessionId = created });
        Changed?.Invoke();
        return created;
    }

    // Dispatch

    private void ScheduleDispatch(string project)
    {
        if (disposed) return;
        // Each call creates its own token source, so a timer can be cancelled without affecting
        // the one that replaces it.
        var newCts = new CancellationTokenSource();
        // On a second event within the delay, the older source is cancelled and disposed;
        // exceptions from that are ignored. For example, three events one second apart with a
        // three-second delay cancel the first two timers, and only the third dispatches all three
        // events together.
        batchTimers.AddOrUpdate(project, newCts, (_, old) =>
        {
            // Cancel the old timer and replace it.
            try { old.Cancel(); old.Dispose(); } catch { }
            return newCts;
        });

        // Fire-and-forget: the caller is not blocked, and failures go to the failure callback
        // under the coordinator-dispatch tag.
        _ = Task.Run(async () =>
        {
            try
            {
                // A zero delay skips the wait, so such a dispatch cannot be cancelled by a later
                // event.
                if (batchDelay > TimeSpan.Zero)
                {
                    await Task.Delay(batchDelay, newCts.Token).ConfigureAwait(false);
                }
                await DispatchInboxAsync(project, ignorePause: false).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Superseded by a newer event; it owns the dispatch.
            }
            catch (Exception ex)
            {
                failure?.Invoke("coordinator-dispatch", ex);
            }
        });
    }

    /// <summary>
    /// Build one batched prompt from pending inbox events and send it to the
    /// coordinator session, but only while that session is idle. Exposed for tests.
    /// </summary>
    public async Task<bool> DispatchInboxAsync(string project, bool ignorePause)
    {
        // Dispatches for the same project wait here, so two of them cannot read and mark the same
        // pending rows.
        SemaphoreSlim gate = projectGates.GetOrAdd(project, _ => new SemaphoreSlim(1));
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            CoordinatorView current = db.GetCoordinator(project);
            // A paused office still dispatches when ignorePause is true, as RunNowAsync passes.
            if (!current.Enabled || (!ignorePause && current.AutomationPaused))
            {
                return false;
            }
            // Every pending row is read, so one prompt carries all events queued since the last
            // successful send.
            CoordinatorInboxItem[] items = db.ReadPendingInbox(project);
            if (items.Length == 0)
            {
                return false;
            }
            // This can create and save a new session if the stored one is gone or archived.
            string sessionId = await EnsureSessionAsync(project).ConfigureAwait(false);
            // When this check fails, the events stay pending and OnSessionIdle schedules another
            // attempt once the session goes idle.
            SessionView? view = host.GetSession(sessionId);
            // Only deliver when the session is truly idle — never queue follow-ups
            // on top of an in-flight turn.
            if (view is null || view.State != "idle" || view.Pending.Count > 0 || view.Question is not null)
            {
                return false;
            }
            // Without a model choice on the session and no host default model, no prompt is sent.
            if (view.Choice is null && !host.HasDefaultModel)
            {
                return false;
            }
            string prompt = BuildPrompt(project, items);
            bool sent = await host.SendPromptAsync(project, sessionId, prompt).ConfigureAwait(false);
            // A failed send leaves the rows pending for a later dispatch.
            if (!sent)
            {
                return false;
            }
            // Rows are marked delivered only after a successful send, and only the ids read above,
            // so events queued during the send remain pending.
            db.MarkInboxDelivered(items.Select(i => i.Id).ToArray());
            // The coordinator is read again instead of reusing the earlier view, so a session id
            // saved by EnsureSessionAsync is not overwritten.
            db.SaveCoordinator(db.GetCoordinator(project) with { LastCheckInUtc = DateTimeOffset.UtcNow });
            Changed?.Invoke();
            return true;
        }
        finally
        {
            gate.Release();
        }
    }

    private string BuildPrompt(string project, CoordinatorInboxItem[] items)
    {
        // The prompt is assembled in order: header with project and memory file path, optional
        // instructions, optional memory, the events, an optional drafts section, then fixed
        // guidance.
        var builder = new StringBuilder();
        builder.AppendLine("[Coordinator Event Batch]");
        builder.AppendLine($"Project: {project}");
        builder.AppendLine($"Memory file (you may read/update directly): {memory.MemoryPath(project)}");

        string instructions = memory.ReadInstructions(project).Trim();
        if (instructions.Length > 0)
        {
            builder.AppendLine();
            builder.AppendLine("## Standing Instructions");
            builder.AppendLine(instructions);
        }

        string memoryText = memory.ReadMemory(project).Trim();
        if (memoryText.Length > 0)
        {
            builder.AppendLine();
            builder.AppendLine("## Current Memory");
            // Memory is trimmed and capped at 4000 characters plus an ellipsis; the full file path
            // is given above so the coordinator can read the rest.
            builder.AppendLine(Truncate(memoryText, 4000));
        }

        builder.AppendLine();
        builder.AppendLine($"## Incoming Events ({items.Length})");
        foreach (CoordinatorInboxItem item in items)
        {
            // Each event becomes one line with its creation time (hours, minutes, seconds), kind
            // and raw JSON payload.
            builder.AppendLine($"- [{item.CreatedUtc:HH:mm:ss} UTC] ({item.Kind}): {item.PayloadJson}");
        }

        // With no drafts store the count is 0 and the section is skipped; otherwise it appears
        // once the pending count reaches the policy's MinPendingDrafts.
        int draftsPending = Drafts?.CountPending(project) ?? 0;
        int draftThreshold = Drafts?.Policy.MinPendingDrafts ?? 2;
        if (draftsPending >= draftThreshold && Drafts is not null)
        {
            builder.AppendLine();
            builder.AppendLine($"## Flow Distillation Drafts ({draftsPending} pending)");
            builder.AppendLine($"Drafts file: {Drafts.DraftsPath(project)}");
            builder.AppendLine(
                "Each JSON line records a substantive session round (prompt, commandCount, " +
                "totalCommandChars, shell commands, status, output preview).");
            builder.AppendLine(
                "Inspect these drafts for repeated multi-step workflows (at least 2 matching drafts). " +
                "Only distill workflows that genuinely save multi-step work for future sessions or suit " +
                "direct/scheduled runs; discard one-off or trivial drafts without creating a flow.");
            builder.AppendLine(
                "You may author and validate distilled flows directly in shell during check-in:");
            builder.AppendLine(
                "1. Run `evrizo flows` first: if drafts show sessions bypassing an existing flow because " +
                "requirements, flags, or parameters changed, update and generalize that existing " +
                "`.knodrflow` in place instead of creating a duplicate.");
            builder.AppendLine(
                "2. Run `evrizo flows --schema` for the `.knodrflow` YAML envelope and `evrizo list-nodes` / " +
                "`evrizo describe-node <typeId>` for node ports, then write or update " +
                "`flows/<verb-noun>.knodrflow` with `flow.input`, deterministic `script.run`/`shell.run`/" +
                "`control.if`/`logic.assert` nodes, and `flow.result`.");
            builder.AppendLine(
                "   - Parameterize values and flags that varied across drafts or are naturally configurable " +
                "(use `name?:Text` optional inputs with sensible defaults for optional modes).");
            builder.AppendLine(
                "   - Write a clear `description` stating exact scope, fixed assumptions/defaults, and any " +
                "source rule/spec file (e.g. `Source: RELEASE_CHECKLIST.md`) so `evrizo flows <path>` lets " +
                "future sessions verify fit.");
            builder.AppendLine(
                "   - Add lightweight fail-loud assertions for key structural assumptions (expected " +
                "schema/version markers, required files/fields, output format) so format or spec changes " +
                "fail with a non-zero exit instead of silently returning stale results.");
            builder.AppendLine(
                "3. Validate with `evrizo validate <path>` and test with `evrizo run <path> ...` (omit `--local` " +
                "so runs go through the ADE host) when safe.");
            builder.AppendLine(
                "4. Clear handled entries from the drafts file (truncate when all processed) so they are not " +
                "re-distilled.");
        }

        builder.AppendLine();
        // This closing guidance is appended to every prompt, including the [QUIET] convention that
        // IsQuietReply checks.
        builder.AppendLine("You are the project Coordinator (orchestrator, not worker). Keep your context clean and high-level:");
        builder.AppendLine("- Delegate substantive tasks (bug fixes, coding, research, content work) to dedicated agent sessions: `evrizo session start --title \"...\" --prompt \"...\"` (async by default — the host will wake you with a `session_finished` event when the agent finishes).");
        builder.AppendLine("- Send follow-ups to the same delegated session with `evrizo session send <id> --prompt \"...\"`, inspect with `evrizo session status <id>` or `evrizo session list`, cancel with `evrizo session cancel <id>`, and close completed work with `evrizo session archive <id>`.");
        builder.AppendLine("- Run flows with `evrizo run <path>` (or `evrizo run --async --notify-coordinator <path>` for long flows).");
        builder.AppendLine("- Track active delegated `sessionId`s and planned next steps (e.g., review/acceptance/deploy flows) in your memory file.");
        builder.AppendLine("- If you receive `session_detached`, the user took over that session directly — stop tracking it and do not interfere.");
        builder.AppendLine("- If everything is healthy or waiting on delegated work and does NOT need the user's attention, end your final response with `[QUIET]` so ADE will not raise a notification badge.");
        return builder.ToString();
    }

    // Helpers

    /// <summary>Whether a completed flow run should surface to the coordinator.</summary>
    private static bool MatchesWatchPolicy(string policy, FlowRunView run) => policy switch
    {
        "always" => run.State is "succeeded" or "failed",
        "on_failure" => run.State == "failed",
        "on_non_empty" => run.State == "failed" || (run.State == "succeeded" && run.HasResult),
        _ => false
    };

    /// <summary>
    /// Gives a full path without a trailing separator so that events and commands for one project
    /// share the same inbox, timer and gate keys.
    /// </summary>
    private static string Normalize(string project) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(project));

    /// <summary>
    /// Text over the limit keeps its first max characters plus an ellipsis. For example, a
    /// 2500-character result with max 2000 becomes 2001 characters.
    /// </summary>
    private static string? Truncate(string? value, int max) =>
        value is null || value.Length <= max ? value : string.Concat(value.AsSpan(0, max), "…");

    /// <summary>
    /// Cancels and disposes every pending debounce timer and clears the map; a dispatch already
    /// past its delay is not waited for.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        disposed = true;
        foreach (CancellationTokenSource cts in batchTimers.Values)
        {
            try { cts.Cancel(); cts.Dispose(); } catch { }
        }
        batchTimers.Clear();
        return ValueTask.CompletedTask;
    }
}
