/*
 * Runs automation for flow projects: timer and file triggers are stored in the automation
 * database, fired into the flow hub, and updated from run results. Execute validates each command,
 * persists it, rebuilds the file watchers and raises Changed. Start launches a one-second loop
 * that calls Tick, which fires due timer triggers and due coordinator check-ins. File events are
 * filtered, matched against each trigger's glob, debounced per trigger, then fired with the
 * relative path as the "file" input. Run completions reset or advance failure counters, auto-pause
 * triggers that fail too often, and drain queue_latest inputs.
 */
using System.Collections.Concurrent;
using Evrizo.Infrastructure.Local;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade.Host;

public sealed class AutomationEngine : IAsyncDisposable
{
    /// <summary>
    /// Directory names that silence a file event when they appear as any segment of its
    /// project-relative path; matching ignores case, so "OBJ" or "Bin" also count.
    /// </summary>
    private static readonly HashSet<string> IgnoredDirs = new(StringComparer.OrdinalIgnoreCase)
    { ".git", "bin", "obj", "node_modules", ".vs", ".idea" };

    private readonly AutomationDatabase db;
    private readonly IFlowHub flows;
    private readonly Action<string, Exception>? failure;
    private Task? loopTask;
    /// <summary>
    /// Starts at 0 and is swapped to 1 with Interlocked, so DisposeAsync does its work only once.
    /// </summary>
    private int disposed;
    /// <summary>
    /// Guards the watchers list, which RebuildWatchers and DisposeAsync both replace or clear.
    /// </summary>
    private readonly object watcherGate = new();
    private readonly List<FileSystemWatcher> watchers = [];
    /// <summary>
    /// Keyed by trigger id; holds the token for the pending debounce delay so a newer matching
    /// event can cancel the older one.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> debounceTokens = new();
    // Per-rule "latest inputs" slot for queue_latest concurrency: one queued
    // run per trigger, overwritten by newer events while a run is in flight.
    private readonly ConcurrentDictionary<string, Dictionary<string, string>?> queuedLatest = new();
    private readonly CancellationTokenSource cts = new();

    public AutomationEngine(AutomationDatabase db, IFlowHub flows, Action<string, Exception>? failure = null)
    {
        this.db = db;
        this.flows = flows;
        this.failure = failure;
        // Subscribed here, not in Start; DisposeAsync removes the handler.
        flows.RunCompleted += OnRunCompleted;
    }

    /// <summary>Automation state (triggers / pause) changed.</summary>
    public event Action? Changed;
    /// <summary>A coordinator check-in came due.</summary>
    public event Action<string>? CheckInDue;

    public void Start()
    {
        RebuildWatchers();
        // The loop runs on the thread pool and is awaited by DisposeAsync after cts is cancelled.
        loopTask = Task.Run(() => LoopAsync(cts.Token));
    }

    // ---------------- queries / commands ----------------

    public FlowTriggerView[] TriggersFor(string project) => db.ListTriggers(project);

    public FlowWatchRule[] WatchesFor(string project) => db.ListWatches(project);

    public bool IsPaused(string project) => db.GetCoordinator(project).AutomationPaused;

    public CommandReply Execute(AdeCommand command)
    {
        // Normalises to a full path without a trailing separator, so "proj/" and "proj" name the
        // same project for watches and coordinators. Trigger-id commands fall back to Key.
        var project = Path.TrimEndingDirectorySeparator(Path.GetFullPath(command.Project));
        return command.Action switch
        {
            "flow-trigger-save" => SaveTrigger(project, command.Trigger ?? throw new ArgumentException("Trigger is required.")),
            "flow-trigger-delete" => DeleteTrigger(command.TriggerId ?? command.Key ?? throw new ArgumentException("Trigger id is required.")),
            "flow-trigger-toggle" => ToggleTrigger(command.TriggerId ?? command.Key ?? throw new ArgumentException("Trigger id is required."), command.Enabled ?? true),
            "flow-trigger-run-now" => RunTriggerNow(command.TriggerId ?? command.Key ?? throw new ArgumentException("Trigger id is required.")),
            "flow-watch-set" => SetWatch(project, command.FlowPath, command.WatchPolicy ?? "never"),
            "automation-pause" => SetAutomationPaused(project, command.Enabled ?? true),
            _ => throw new ArgumentException(AdeText.Get("UnknownFlowCommand")),
        };
    }

    private CommandReply SaveTrigger(string project, FlowTriggerView input)
    {
        var flowPath = FlowHub.ResolveProjectFlow(project, input.FlowPath);
        var kind = input.Kind;
        if (kind != "timer" && kind != "file")
        {
            throw new ArgumentException("Trigger kind must be 'timer' or 'file'.");
        }
        var spec = (input.Spec ?? "").Trim();
        // A null or unrecognised concurrency value becomes "skip".
        var concurrency = input.Concurrency is "parallel" or "skip" or "queue_latest" or "cancel_previous"
            ? input.Concurrency : "skip";
        DateTimeOffset? nextRun = null;
        if (kind == "timer")
        {
            // The schedule is validated even for disabled timers, but NextRunUtc is set only when
            // enabled, so a disabled timer never becomes due in Tick.
            if (!ScheduleParser.TryComputeNext(spec, DateTimeOffset.UtcNow, out var next, out var error))
            {
                throw new ArgumentException(error ?? "Invalid timer schedule.");
            }
            if (input.Enabled)
            {
                nextRun = next;
            }
        }
        else if (spec.Length == 0)
        {
            throw new ArgumentException("File trigger glob pattern is required.");
        }
        // A blank id gets the first 12 hex characters of a new GUID; a supplied id overwrites that
        // trigger. DebounceMs of zero or less becomes 500, then is clamped to 50..30000 (10 gives
        // 50, 60000 gives 30000); MaxConsecutiveFailures of zero or less becomes 5, then is
        // clamped to 1..50. Saving also clears failure count and auto-pause.
        var trigger = new FlowTriggerView(
            string.IsNullOrWhiteSpace(input.Id) ? Guid.NewGuid().ToString("N")[..12] : input.Id,
            project, flowPath, kind)
        {
            Enabled = input.Enabled,
            Spec = spec,
            Concurrency = concurrency,
            DebounceMs = Math.Clamp(input.DebounceMs <= 0 ? 500 : input.DebounceMs, 50, 30000),
            MaxConsecutiveFailures = Math.Clamp(input.MaxConsecutiveFailures <= 0 ? 5 : input.MaxConsecutiveFailures, 1, 50),
            AutoPaused = false,
            ConsecutiveFailures = 0,
            NextRunUtc = nextRun,
        };
        db.UpsertTrigger(trigger);
        // Watchers hold the trigger lists from when they were built, so any change to file
        // triggers needs a rebuild.
        RebuildWatchers();
        Changed?.Invoke();
        return new CommandReply { Trigger = trigger };
    }

    private CommandReply DeleteTrigger(string id)
    {
        db.DeleteTrigger(id);
        // Dropping the queued slot keeps stale inputs from lingering under a deleted id.
        queuedLatest.TryRemove(id, out _);
        RebuildWatchers();
        Changed?.Invoke();
        return new CommandReply();
    }

    private CommandReply ToggleTrigger(string id, bool enabled)
    {
        // Ids are looked up across all projects, not just the command's project.
        var existing = db.ListTriggers(null).FirstOrDefault(t => t.Id == id)
                       ?? throw new KeyNotFoundException("Trigger not found.");
        DateTimeOffset? nextRun = null;
        if (enabled && existing.Kind == "timer"
                    && ScheduleParser.TryComputeNext(existing.Spec, DateTimeOffset.UtcNow, out var next, out _))
        {
            nextRun = next;
        }
        // Enabling resets the failure count, while disabling keeps it; AutoPaused is cleared
        // either way. NextRunUtc is null unless the trigger is an enabled timer with a schedule
        // that parses.
        var updated = existing with { Enabled = enabled, AutoPaused = false, ConsecutiveFailures = enabled ? 0 : existing.ConsecutiveFailures, NextRunUtc = nextRun };
        db.UpsertTrigger(updated);
        RebuildWatchers();
        Changed?.Invoke();
        return new CommandReply { Trigger = updated };
    }

    private CommandReply RunTriggerNow(string id)
    {
        var existing = db.ListTriggers(null).FirstOrDefault(t => t.Id == id)
                       ?? throw new KeyNotFoundException("Trigger not found.");
        // force skips the project pause and the concurrency policy, so a run starts even while
        // another is active.
        FireTrigger(existing, inputs: null, force: true);
        return new CommandReply();
    }

    private CommandReply SetWatch(string project, string flowPath, string policy)
    {
        var canonical = FlowHub.ResolveProjectFlow(project, flowPath);
        // Only these four watch policies are accepted; others throw before anything is saved.
        if (policy is not ("never" or "on_failure" or "on_non_empty" or "always"))
        {
            throw new ArgumentException("Invalid watch policy.");
        }
        db.SetWatch(new FlowWatchRule(project, canonical, policy));
        Changed?.Invoke();
        return new CommandReply();
    }

    private CommandReply SetAutomationPaused(string project, bool paused)
    {
        var coordinator = db.GetCoordinator(project);
        db.SaveCoordinator(coordinator with { AutomationPaused = paused });
        // Rebuilding drops or restores the project's file watchers; timer triggers check the pause
        // on each Tick instead.
        RebuildWatchers();
        Changed?.Invoke();
        return new CommandReply();
    }

    // ---------------- scheduler loop ----------------

    private async Task LoopAsync(CancellationToken ct)
    {
        // One-second granularity: a timer due at 12:00:00.3 fires on the first tick after that
        // moment.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            // When ct is cancelled, WaitForNextTickAsync throws OperationCanceledException, which
            // the outer catch absorbs; an exception from Tick is reported and the loop continues.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                try
                {
                    Tick(DateTimeOffset.UtcNow);
                }
                catch (Exception error)
                {
                    failure?.Invoke("scheduler-tick", error);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    /// <summary>One scheduler tick: fire due timer triggers, fire due coordinator check-ins.</summary>
    public void Tick(DateTimeOffset nowUtc)
    {
        // Timer triggers.
        foreach (var trigger in db.ListTriggers(null))
        {
            // Only enabled timers whose NextRunUtc is at or before now proceed.
            if (!trigger.Enabled || trigger.Kind != "timer" || trigger.NextRunUtc is not { } due || due > nowUtc)
            {
                continue;
            }
            var coordinator = db.GetCoordinator(trigger.Project);
            // A paused project keeps its old NextRunUtc, so an overdue timer fires once on the
            // first tick after unpausing.
            if (coordinator.AutomationPaused)
            {
                continue;
            }
            // The next time is computed from now, not from the due time, so several missed slots
            // collapse into one run. A schedule that no longer parses yields null and the timer
            // stops firing.
            DateTimeOffset? nextRun = ScheduleParser.TryComputeNext(trigger.Spec, nowUtc, out var next, out _)
                ? next : null;
            var updated = trigger with { NextRunUtc = nextRun, LastRunUtc = nowUtc };
            // The advanced schedule is saved before firing, so a failing or slow fire cannot make
            // the same slot fire again on the next tick.
            db.UpsertTrigger(updated);
            FireTrigger(updated, inputs: null, force: false);
            Changed?.Invoke();
        }
        // Coordinator proactive check-ins.
        foreach (var coordinator in db.ListCoordinators())
        {
            // Check-ins need an enabled, unpaused coordinator with a non-blank spec and a due time
            // that has passed.
            if (!coordinator.Enabled || coordinator.AutomationPaused || string.IsNullOrWhiteSpace(coordinator.CheckInSpec)
                || coordinator.NextCheckInUtc is not { } due || due > nowUtc)
            {
                continue;
            }
            DateTimeOffset? nextRun = ScheduleParser.TryComputeNext(coordinator.CheckInSpec, nowUtc, out var next, out _)
                ? next : null;
            // Saved before CheckInDue is raised, so a handler that reads the coordinator already
            // sees the next check-in time.
            db.SaveCoordinator(coordinator with { NextCheckInUtc = nextRun, LastCheckInUtc = nowUtc });
            CheckInDue?.Invoke(coordinator.Project);
            Changed?.Invoke();
        }
    }

    private void FireTrigger(FlowTriggerView trigger, Dictionary<string, string>? inputs, bool force)
    {
        if (!force && db.GetCoordinator(trigger.Project).AutomationPaused)
        {
            return;
        }
        // A missing flow file returns quietly and is not counted as a failure.
        if (!File.Exists(trigger.FlowPath))
        {
            return;
        }
        var active = flows.ActiveRunsFor(trigger.Project, trigger.FlowPath);
        // With force, or with no active run, the policy is skipped. "parallel" has no case and
        // falls through to start another run.
        if (active.Length > 0 && !force)
        {
            switch (trigger.Concurrency)
            {
                case "skip":
                    return;
                case "queue_latest":
                    // Overwrites any earlier queued inputs; timer fires queue null.
                    queuedLatest[trigger.Id] = inputs;
                    return;
                case "cancel_previous":
                    // Cancels the active runs, then breaks out to start the new run.
                    flows.CancelFlowRuns(trigger.Project, trigger.FlowPath);
                    break;
            }
        }
        try
        {
            // Only a throw from starting counts as a failure here; a run that fails later is
            // counted in OnRunCompleted.
            flows.StartTriggered(new TriggerRunRequest(trigger.Project, trigger.FlowPath, trigger.Kind, trigger.Id), inputs);
        }
        catch (Exception error)
        {
            failure?.Invoke("trigger-fire", error);
            RecordFailure(trigger, error.Message);
        }
    }

    // ---------------- run completion feedback ----------------

    private void OnRunCompleted(FlowRunView run)
    {
        // Runs not started by a trigger carry no id and are ignored.
        if (string.IsNullOrEmpty(run.TriggerId))
        {
            return;
        }
        var trigger = db.ListTriggers(null).FirstOrDefault(t => t.Id == run.TriggerId);
        if (trigger is null)
        {
            return;
        }
        if (run.State == "succeeded")
        {
            // The trigger is written only when there is failure state to clear.
            if (trigger.ConsecutiveFailures != 0 || trigger.LastError is not null)
            {
                db.UpsertTrigger(trigger with { ConsecutiveFailures = 0, LastError = null, LastRunUtc = DateTimeOffset.UtcNow });
            }
        }
        else if (run.State == "failed")
        {
            // Reassigned so the Enabled check below sees an auto-pause just applied.
            trigger = RecordFailure(trigger, run.Error ?? "Flow failed.");
        }
        // Drain a queued latest run after the relevant completion.
        if (trigger.Enabled && queuedLatest.TryRemove(trigger.Id, out var queued))
        {
            FireTrigger(trigger, queued, force: false);
        }
        Changed?.Invoke();
    }

    private FlowTriggerView RecordFailure(FlowTriggerView trigger, string error)
    {
        // Example: with MaxConsecutiveFailures 5 and 4 prior failures, count becomes 5, so the
        // trigger is disabled and marked AutoPaused.
        var count = trigger.ConsecutiveFailures + 1;
        var pause = count >= trigger.MaxConsecutiveFailures;
        var updated = trigger with
        {
            ConsecutiveFailures = count,
            LastError = error,
            LastRunUtc = DateTimeOffset.UtcNow,
            Enabled = !pause && trigger.Enabled,
            AutoPaused = pause || trigger.AutoPaused,
        };
        db.UpsertTrigger(updated);
        if (pause)
        {
            // Rebuilding is needed only on pause, because that is the one case here that disables
            // a trigger and so may remove a file watcher.
            RebuildWatchers();
        }
        return updated;
    }

    // ---------------- filesystem triggers & watches ----------------

    private void RebuildWatchers()
    {
        // Every watcher is torn down and rebuilt from the database, rather than updating only the
        // changed project.
        lock (watcherGate)
        {
            foreach (var old in watchers)
            {
                try
                {
                    old.EnableRaisingEvents = false;
                    old.Dispose();
                }
                catch
                {
                }
            }
            watchers.Clear();

            // Only enabled file triggers in unpaused projects are watched, grouped by project with
            // the shared path comparer.
            var triggers = db.ListTriggers(null)
                .Where(t => t.Enabled && t.Kind == "file" && !db.GetCoordinator(t.Project).AutomationPaused)
                .ToArray();
            foreach (var group in triggers.GroupBy(t => t.Project, AdePaths.PathComparer))
            {
                // Projects whose folder does not exist get no watcher and are skipped until the
                // next rebuild.
                if (!Directory.Exists(group.Key))
                {
                    continue;
                }
                var list = group.ToArray();
                try
                {
                    // One recursive watcher per project; it keeps the trigger array captured in
                    // list, not a live view of the database.
                    var watcher = new FileSystemWatcher(group.Key)
                    {
                        IncludeSubdirectories = true,
                        EnableRaisingEvents = true,
                    };
                    void Handler(string fullPath) => OnFileEvent(group.Key, fullPath, list);
                    watcher.Changed += (_, e) => Handler(e.FullPath);
                    watcher.Created += (_, e) => Handler(e.FullPath);
                    // Deletions are not watched; a rename reports its new path.
                    watcher.Renamed += (_, e) => Handler(e.FullPath);
                    watchers.Add(watcher);
                }
                catch (Exception error)
                {
                    // A failed watcher is reported and the other projects still get theirs.
                    failure?.Invoke("file-watcher", error);
                }
            }
        }
    }

    private void OnFileEvent(string project, string fullPath, FlowTriggerView[] candidates)
    {
        // Example: project C:\p and file C:\p\src\a.cs give src\a.cs.
        var relative = Path.GetRelativePath(project, fullPath);
        // Splits on both separators so a path written either way is checked segment by segment.
        if (relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Any(part => IgnoredDirs.Contains(part)))
        {
            return;
        }
        foreach (var trigger in candidates)
        {
            if (!ScheduleParser.MatchesGlob(relative, trigger.Spec))
            {
                continue;
            }
            // Debounce per trigger: restart the delay on every matching event.
            var nextCts = new CancellationTokenSource();
            // Each match cancels the previous delay for that trigger. Example: with DebounceMs
            // 500, events at 0 ms and 200 ms fire once, near 700 ms.
            debounceTokens.AddOrUpdate(trigger.Id, nextCts, (_, old) =>
            {
                try { old.Cancel(); old.Dispose(); } catch { }
                return nextCts;
            });
            var captured = trigger;
            // Globs match the native relative path, but the flow's "file" input always uses
            // forward slashes.
            var capturedRel = relative.Replace('\\', '/');
            _ = Task.Run(async () =>
            {
                try
                {
                    // A cancelled delay ends silently because a newer event, or disposal, replaced
                    // it.
                    await Task.Delay(captured.DebounceMs, nextCts.Token).ConfigureAwait(false);
                    FireTrigger(captured, new Dictionary<string, string> { ["file"] = capturedRel }, false);
                }
                catch (OperationCanceledException)
                {
                }
            });
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }
        // Unhooked first so no run completion is handled during teardown.
        flows.RunCompleted -= OnRunCompleted;
        await cts.CancelAsync().ConfigureAwait(false);
        if (loopTask is not null)
        {
            // Errors from the loop task are swallowed so the remaining cleanup still runs.
            try { await loopTask.ConfigureAwait(false); } catch { }
        }
        lock (watcherGate)
        {
            foreach (var watcher in watchers)
            {
                try
                {
                    watcher.EnableRaisingEvents = false;
                    watcher.Dispose();
                }
                catch
                {
                }
            }
            watchers.Clear();
        }
        foreach (var token in debounceTokens.Values)
        {
            // Cancelling pending debounce delays prevents file-triggered fires after disposal.
            try { token.Cancel(); token.Dispose(); } catch { }
        }
        debounceTokens.Clear();
        cts.Dispose();
    }
}
