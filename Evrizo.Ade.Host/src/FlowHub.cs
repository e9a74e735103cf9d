/*
 * Tracks every flow run of the open projects in memory, journals finished runs to the automation
 * database, and answers editor commands for starting, debugging, cancelling, inspecting and
 * authoring flows. All runs are held in two dictionaries guarded by one lock: one keyed by run id,
 * and one holding the newest run of each canonical flow path, alongside per-flow breakpoint sets.
 * A start resolves the flow path inside the project, parses the document, and registers a handle
 * under the lock before a background task executes the graph or a single node. When that task ends
 * it records the status, saves the run, disposes the debugger and raises Changed. The snapshot and
 * attention queries read the same dictionaries, and DisposeAsync sets the closed flag so later
 * starts throw, then cancels the active runs.
 */
using System.Diagnostics;
using System.Reactive.Concurrency;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Debug;
using Evrizo.Core.Execution;
using Evrizo.Core.Graph;
using Evrizo.Core.Layout;
using Evrizo.Core.Serialization;
using Evrizo.Infrastructure.Local;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade.Host;

/// <summary>Everything a start / trigger needs to know about a new run.</summary>
public sealed record TriggerRunRequest(
    string Project,
    string FlowPath,
    string? Source = null,
    string? TriggerId = null,
    string? Session = null,
    bool NotifyCoordinator = true);

/// <summary>
/// Owns the flow runs of the projects: starting, debugging, cancelling and journalling them.
/// </summary>
public sealed class FlowHub : IFlowHub, IAsyncDisposable
{
    /// <summary>
    /// Supplies the executor, debugger, serializer, validator and node registry used for every run
    /// and for each authoring command.
    /// </summary>
    private readonly FlowRuntimeFactory runtime;
    private readonly AutomationDatabase db;
    /// <summary>
    /// Optional sink for unexpected exceptions, tagged "flow-run", "flow-run-node" or
    /// "flow-journal"; when null, those errors are only reflected in the run's status and error
    /// text.
    /// </summary>
    private readonly Action<string, Exception>? failure;
    /// <summary>
    /// Guards the three dictionaries and the closed flag; Changed is raised only after this lock is
    /// released.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// Every tracked run, active or finished, keyed by its generated hex run id, until
    /// PruneFinishedMemory drops old finished entries.
    /// </summary>
    private readonly Dictionary<string, FlowRunHandle> byRunId = new(StringComparer.Ordinal);
    /// <summary>
    /// Newest started run per canonical flow path. Starting a flow replaces its entry, and entries
    /// here are never pruned from byRunId.
    /// </summary>
    private readonly Dictionary<string, FlowRunHandle> latestByFlow = new(AdePaths.PathComparer);
    /// <summary>
    /// Breakpoint node ids per flow path, kept across runs; they are armed only on manually
    /// triggered runs.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> breakpoints = new(AdePaths.PathComparer);
    /// <summary>
    /// Set once by DisposeAsync; both start paths check it under the lock and throw
    /// ObjectDisposedException.
    /// </summary>
    private bool closed;

    public FlowHub(string root, FlowRuntimeFactory runtime, Action<string, Exception>? failure = null,
        AutomationDatabase? database = null)
    {
        this.runtime = runtime;
        this.failure = failure;
        // Without an injected database, the journal is opened from the host root.
        db = database ?? new AutomationDatabase(root);
    }

    /// <summary>Raised when a run starts, progresses or finishes, or breakpoints / seen state change.</summary>
    public event Action? Changed;

    /// <summary>Invoked whenever a run finishes, natural or cancelled.</summary>
    public event Action<FlowRunView>? RunCompleted;

    /// <summary>
    /// Counts by the handle's State string, so paused runs are counted only if their State is still
    /// "running"; PausedCount is a separate query.
    /// </summary>
    public int RunningCount { get { lock (sync) return byRunId.Values.Count(h => h.State == "running"); } }
    public int PausedCount { get { lock (sync) return byRunId.Values.Count(h => h.IsPaused); } }
    public bool HasActiveRuns { get { lock (sync) return byRunId.Values.Any(h => h.IsActive); } }

    /// <summary>
    /// Everything for a project: active runs plus the latest finished run of each flow. A flow with an
    /// active run shows the active one only; otherwise the newest finished run gives the flow its attention.
    /// </summary>
    public FlowRunView[] Snapshot(string project)
    {
        lock (sync)
        {
            // Active runs of the project come first; if the latest run of a flow is itself active,
            // its path is already in activePaths, so it is not added twice.
            var active = byRunId.Values.Where(h => AdePaths.PathComparer.Equals(h.Project, project) && h.IsActive).ToList();
            var activePaths = active.Select(h => h.FlowPath).ToHashSet(AdePaths.PathComparer);
            // Finished latest runs fill in only the flows that have no active run. For example, a
            // flow with one running instance and an older failed run shows just the running one.
            foreach (var h in latestByFlow.Values)
                if (AdePaths.PathComparer.Equals(h.Project, project) && !activePaths.Contains(h.FlowPath)) active.Add(h);
            // Newest first, each view carrying the flow's current breakpoint ids.
            return active.OrderByDescending(h => h.StartedAt)
                .Select(h => h.Snapshot(BreakpointsLocked(h.FlowPath))).ToArray();
        }
    }

    /// <summary>Running instances of one flow — a second start warns the user about these.</summary>
    public FlowRunView[] ActiveRunsFor(string project, string flowPath)
    {
        // Throws for a path outside the project before the lock is taken.
        var full = ResolveProjectFlow(project, flowPath);
        lock (sync)
            return byRunId.Values
                .Where(h => h.IsActive && AdePaths.PathComparer.Equals(h.Project, project) && AdePaths.PathComparer.Equals(h.FlowPath, full))
                .Select(h => h.Snapshot(BreakpointsLocked(full))).ToArray();
    }

    /// <summary>The coordinator's inbox of watched flows awaiting attention.</summary>
    public Attention[] Waiting()
    {
        // Only active runs and the latest run of each flow can report attention, so older finished
        // runs of the same flow never reappear in the inbox; WaitingAttention's nulls are dropped
        // by OfType.
        lock (sync)
            return byRunId.Values.Select(h => (h.IsActive || (latestByFlow.TryGetValue(h.FlowPath, out var last) && last == h)) ? h.WaitingAttention() : null)
                .OfType<Attention>().ToArray();
    }

    /// <summary>Labels only (close-warning dialog): "project / flow", active runs only.</summary>
    public string[] ActiveLabels()
    {
        lock (sync) return byRunId.Values.Where(h => h.IsActive).Select(h => h.Project + " / " + h.FlowName).ToArray();
    }

    /// <summary>Clear "finished, but unseen" after the user's eye has already been there.</summary>
    public void MarkSeen(string project, string flowPath)
    {
        // An unresolvable path is ignored silently, unlike CancelFlowRuns, which lets the
        // exception through.
        string full;
        try { full = ResolveProjectFlow(project, flowPath); }
        catch { return; }
        var changed = false;
        lock (sync)
            foreach (var h in byRunId.Values)
                if (AdePaths.PathComparer.Equals(h.Project, project) && AdePaths.PathComparer.Equals(h.FlowPath, full))
                {
                    var a = h.WaitingAttention();
                    // Pause attention is left alone, because a paused run still needs the user to
                    // continue or abort it.
                    if (a is not null && a.Reason != "flow_paused") { h.MarkSeen(); changed = true; }
                }
        // Raised once, and only if at least one run was marked.
        if (changed) Changed?.Invoke();
    }

    /// <summary>Start a run for a watcher trigger. <paramref name="inputs"/> become the flow's
    /// start-node inputs (file source).</summary>
    public FlowRunView StartTriggered(TriggerRunRequest request,
        Dictionary<string, string>? inputs = null)
    {
        // The project is normalised the same way as in ExecuteAsync, so triggered runs compare
        // equal to runs started from the editor.
        var project = Path.TrimEndingDirectorySeparator(Path.GetFullPath(request.Project));
        var command = new AdeCommand(project, "flow-run")
        {
            FlowPath = request.FlowPath,
            Inputs = inputs,
            TriggerSource = request.Source,
            TriggerId = request.TriggerId,
            Session = request.Session,
        };
        // Triggered runs never wait for completion; the caller receives the view of the freshly
        // started run.
        return StartFlowInternal(project, command, out _);
    }

    /// <summary>Abort one (possibly paused) flow — for every source (manual, trigger, schedule).</summary>
    public void CancelFlowRuns(string project, string flowPath)
    {
        // The path check throws for bad input; the matching runs are copied out so cancellation
        // happens outside the lock.
        var full = ResolveProjectFlow(project, flowPath);
        FlowRunHandle[] targets;
        lock (sync)
            targets = byRunId.Values
                .Where(h => h.IsActive && AdePaths.PathComparer.Equals(h.Project, project) && AdePaths.PathComparer.Equals(h.FlowPath, full))
                .ToArray();
        foreach (var handle in targets)
        {
            // Abort releases a run paused at a breakpoint, and Cancel stops a running one; a token
            // source that is already disposed is tolerated.
            handle.Debug.Abort();
            try { handle.Cts.Cancel(); } catch (ObjectDisposedException) { }
        }
    }

    // ---- transport ---------------------------------------------------------

    public async Task<CommandReply> ExecuteAsync(AdeCommand command, CancellationToken ct)
    {
        // Absolute path without a trailing separator, so later comparisons with handle.Project
        // work through PathComparer.
        var project = Path.TrimEndingDirectorySeparator(Path.GetFullPath(command.Project));
        // Dispatch on the action string; an unknown action throws ArgumentException with a
        // localised message.
        return command.Action switch
        {
            "flow-run" => await StartFlowAsync(project, command, ct).ConfigureAwait(false),
            "flow-run-node" => StartSingleNode(project, command, replay: false),
            "flow-replay-node" => StartSingleNode(project, command, replay: true),
            "flow-cancel" => CancelFlow(project, command),
            "flow-debug-continue" => ControlDebug(project, command, d => d.Continue()),
            "flow-debug-step" => ControlDebug(project, command, d => d.StepOver()),
            "flow-debug-abort" => ControlDebug(project, command, d => d.Abort()),
            "flow-breakpoints" => SetBreakpoints(project, command),
            "flow-logs" => ReadLogs(project, command),
            "flow-node-output" => ReadNodeOutput(project, command),
            "flow-recent" => new CommandReply { FlowRuns = db.ListRecentRuns(project, command.Limit) },
            "flow-seen" => SeenCommand(project, command),
            "flow-validate" => ValidateFlow(project, command),
            "flow-organize" => OrganizeFlow(project, command),
            "flow-create" => CreateFlow(project, command),
            _ => throw new ArgumentException(AdeText.Get("UnknownFlowCommand")),
        };
    }

    // ---- start -------------------------------------------------------------

    private async Task<CommandReply> StartFlowAsync(string project, AdeCommand command, CancellationToken ct)
    {
        // The run is registered and started first; with Wait unset, the reply carries the initial
        // snapshot at once.
        var view = StartFlowInternal(project, command, out var handle);
        if (!command.Wait) return new CommandReply { FlowRun = view };
        try
        {
            // The token only ends this wait; on its own it does not stop the run, which the catch
            // block below takes care of.
            await handle.Completion.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The caller went away (bridge timeout / connection lost) — kill the flow, don't strand it.
            handle.Debug.Abort();
            try { handle.Cts.Cancel(); } catch (ObjectDisposedException) { }
            // Gives the runner up to five seconds to journal its cancelled state; any error from
            // that wait is ignored, and the original cancellation is rethrown.
            try { await handle.Completion.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); } catch { }
            throw;
        }
        string[] bp;
        // The breakpoints are read after completion, so the reply reflects any changes made during
        // the run.
        lock (sync) bp = BreakpointsLocked(handle.FlowPath);
        return new CommandReply { FlowRun = handle.Snapshot(bp) };
    }

    private FlowRunView StartFlowInternal(string project, AdeCommand command, out FlowRunHandle handle)
    {
        // Path resolution and parsing happen before the lock, so an invalid flow throws without
        // registering any handle.
        var path = ResolveProjectFlow(project, command.FlowPath);
        var doc = LoadDocument(path, command.Text);

        string[] bp;
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(closed, this);
            // Breakpoints sent with the start replace the stored set for this flow; a null list
            // leaves the stored set unchanged.
            if (command.Breakpoints is not null)
                breakpoints[path] = new HashSet<string>(command.Breakpoints, StringComparer.Ordinal);
            bp = BreakpointsLocked(path);

            var debugger = runtime.CreateDebugger();
            // A blank trigger source means manual. Only manual runs get breakpoints armed, so
            // watcher or schedule runs never pause.
            var trigger = string.IsNullOrWhiteSpace(command.TriggerSource) ? "manual" : command.TriggerSource!;
            if (trigger == "manual")
                foreach (var id in bp) debugger.SetBreakpoint(id, true);

            var runId = Guid.NewGuid().ToString("N");
            // A document without a name falls back to the file stem, for example
            // "orders.knodrflow" becomes "orders".
            var name = string.IsNullOrWhiteSpace(doc.Metadata.Name)
                ? Path.GetFileNameWithoutExtension(path) : doc.Metadata.Name;
            var meta = new FlowRunMeta(runId, project, path, name)
            {
                TriggerSource = trigger,
                TriggerId = command.TriggerId,
                TriggeredBySession = command.Session,
                NotifyCoordinator = command.NotifyCoordinator,
                SinkNodeIds = FindSinks(doc.Graph),
            };
            handle = new FlowRunHandle(meta, debugger);
            // The run is registered in both maps before its task starts, so snapshots and FindRun
            // see it immediately.
            byRunId[runId] = handle;
            latestByFlow[path] = handle;

            var (invocation, variables) = BuildExecutionInputs(doc, command, trigger);

            var captured = handle;
            // Completion is assigned inside the same lock that registers the handle, so every
            // handle in byRunId already has a task when DisposeAsync or StartFlowAsync waits on
            // it.
            handle.Completion = Task.Run(() => RunGraphAsync(captured, doc.Graph, invocation, variables));
        }
        // Raised outside the lock so that subscribers can call back into the hub.
        Changed?.Invoke();
        return handle.Snapshot(bp);
    }

    private CommandReply StartSingleNode(string project, AdeCommand command, bool replay)
    {
        var path = ResolveProjectFlow(project, command.FlowPath);
        // A missing node id is rejected before the file is read.
        var nodeId = command.NodeId ?? throw new ArgumentException("Missing nodeId.");
        var doc = LoadDocument(path, command.Text);

        FlowRunHandle handle;
        SingleNodeRequest req;
        IReadOnlyDictionary<(string, string), object?>? prior = null;
        string[] bp;
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(closed, this);
            // The previous latest run's port values are captured before this run replaces it in
            // latestByFlow, so replay sees the last real outputs.
            if (latestByFlow.TryGetValue(path, out var last)) prior = last.PortSnapshot();
            bp = BreakpointsLocked(path);

            var debugger = runtime.CreateDebugger();
            var runId = Guid.NewGuid().ToString("N");
            var name = string.IsNullOrWhiteSpace(doc.Metadata.Name) ? Path.GetFileNameWithoutExtension(path) : doc.Metadata.Name;
            // Single-node runs are always recorded as manual, but no breakpoints are armed on
            // their debugger.
            handle = new FlowRunHandle(new FlowRunMeta(runId, project, path, name) { TriggerSource = "manual" }, debugger);
            byRunId[runId] = handle;
            latestByFlow[path] = handle;

            // Raw string inputs are boxed as objects for the node; with no inputs, the dictionary
            // is empty.
            var inputs = (command.Inputs ?? new Dictionary<string, string>()).ToDictionary(kv => kv.Key, kv => (object?)kv.Value, StringComparer.Ordinal);
            var variables = BuildVariables(doc.Variables, command.Variables);
            // Without an earlier run of the flow, replay receives an empty port map.
            req = new SingleNodeRequest(doc.Graph, nodeId, replay, inputs, prior ?? new Dictionary<(string, string), object?>());

            handle.Completion = Task.Run(() => RunSingleNodeAsync(handle, req, variables));
        }
        Changed?.Invoke();
        return new CommandReply { FlowRun = handle.Snapshot(bp) };
    }

    // ---- runners -----------------------------------------------------------

    private async Task RunGraphAsync(FlowRunHandle handle, GraphModel graph,
        FlowInvocation invocation, IVariableSource? variables)
    {
        // The status starts as "failed", so any path that never assigns it is journalled as a
        // failure.
        ExecutionResult? result = null;
        var status = "failed";
        string? finalError = null;
        try
        {
            var executor = runtime.CreateExecutor();
            // BeginRun takes the handle's cancellation token and returns the token that the
            // executor observes.
            var token = handle.Debug.BeginRun(handle.Cts.Token);
            // Both subscriptions raise Changed only when the handle reports that the event changed
            // its visible state; they are disposed when the try block exits.
            using var execSub = executor.Events.Subscribe(
                e => { if (handle.OnExecutionEvent(e)) Changed?.Invoke(); });
            using var dbgSub = handle.Debug.DebugEvents.Subscribe(
                e => { if (handle.OnDebugEvent(e)) Changed?.Invoke(); });
            try
            {
                // Marks the following execution as belonging to this project for the duration of
                // the scope.
                using var scope = AdeFlowScope.Enter(handle.Project);
                var exOpt = new ExecutionOptions
                {
                    Variables = variables,
                    Debug = handle.Debug,
                    EmitNodeStatus = true,
                    EmitNodeActivity = true,
                };
                result = await executor.ExecuteAsync(graph, invocation, exOpt, token).ConfigureAwait(false);
                // Any status other than Success is journalled as "failed".
                status = result.Status == ExecutionStatus.Success ? "succeeded" : "failed";
                // The executor's own error text is kept even when the status is Success.
                finalError = result.Error;
            }
            finally
            {
                // Clear any pending breakpoint confirmation so no card is orphaned.
                handle.Debug.EndRun();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves result null; the journal records "cancelled" with a fixed
            // message.
            status = "cancelled";
            finalError = "Execution cancelled.";
        }
        catch (Exception ex)
        {
            status = "failed";
            finalError = ex.Message;
            // Only unexpected exceptions reach the failure sink; cancellation is treated as a
            // normal outcome.
            failure?.Invoke("flow-run", ex);
        }
        // The handle is finished before the snapshot, so the journalled view carries the final
        // status.
        handle.Finish(status, result, finalError);
        string[] bp;
        lock (sync) bp = BreakpointsLocked(handle.FlowPath);
        var view = handle.Snapshot(bp);
        // A journal failure is reported but does not stop cleanup, Changed or RunCompleted.
        try { db.SaveRun(view, handle.AllLogs()); }
        catch (Exception ex) { failure?.Invoke("flow-journal", ex); }
        // The debugger is disposed only after the final snapshot and logs have been taken.
        handle.Debug.Dispose();
        // Pruning runs only after full graph runs; single-node runs do not trigger it.
        PruneFinishedMemory();
        Changed?.Invoke();
        // RunCompleted fires only here, so single-node runs and replays never raise it.
        RunCompleted?.Invoke(view);
    }

    private async Task RunSingleNodeAsync(FlowRunHandle handle, SingleNodeRequest req, IVariableSource? variables)
    {
        // The elapsed time covers scope setup, subscription and the node call, not just the node
        // itself.
        var clock = Stopwatch.StartNew();
        NodeResult? result = null;
        string? finalError = null;
        try
        {
            using var scope = AdeFlowScope.Enter(handle.Project);
            using var sub = handle.Debug.DebugEvents.Subscribe(
                e => { if (handle.OnDebugEvent(e)) Changed?.Invoke(); });
            var exOpt = new ExecutionOptions { Variables = variables, EmitNodeStatus = true, EmitNodeActivity = true };
            // Replay feeds the node the previous run's port values; a plain single run uses the
            // explicit inputs instead.
            result = req.Replay
                ? await handle.Debug.ReplayAsync(req.NodeId, req.Graph, exOpt, req.PriorPorts, handle.Cts.Token).ConfigureAwait(false)
                : await handle.Debug.RunSingleAsync(req.NodeId, req.Graph, exOpt, req.Inputs, handle.Cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { finalError = "cancelled"; }
        catch (Exception ex) { finalError = ex.Message; failure?.Invoke("flow-run-node", ex); }
        clock.Stop();
        // Records the node's result or error and its duration on the handle before the run is
        // journalled.
        handle.FinishSingleNode(req.NodeId, result, finalError, clock.ElapsedMilliseconds);
        string[] bp;
        lock (sync) bp = BreakpointsLocked(handle.FlowPath);
        try { db.SaveRun(handle.Snapshot(bp), handle.AllLogs()); }
        catch (Exception ex) { failure?.Invoke("flow-journal", ex); }
        handle.Debug.Dispose();
        Changed?.Invoke();
    }

    // ---- controls ----------------------------------------------------------

    private CommandReply CancelFlow(string project, AdeCommand command)
    {
        // An unknown or already finished run is a no-op; the reply is empty in every case.
        var handle = FindRun(project, command);
        if (handle is not null && handle.IsActive)
        {
            handle.Debug.Abort();
            try { handle.Cts.Cancel(); } catch (ObjectDisposedException) { }
        }
        return new CommandReply();
    }

    private CommandReply ControlDebug(string project, AdeCommand command, Action<DebugController> action)
    {
        var handle = FindRun(project, command);
        // Debug actions apply only to active runs; for any other case the command is silently
        // accepted.
        if (handle is not null && handle.IsActive) action(handle.Debug);
        return new CommandReply();
    }

    private CommandReply SetBreakpoints(string project, AdeCommand command)
    {
        var path = ResolveProjectFlow(project, command.FlowPath);
        // A missing list clears all breakpoints of the flow.
        var ids = new HashSet<string>(command.Breakpoints ?? Array.Empty<string>(), StringComparer.Ordinal);
        lock (sync)
        {
            breakpoints[path] = ids;
            // Only active manual runs are updated live. For example, with {a, b} armed and {b, c}
            // requested, a is disarmed, and b and c end up armed.
            foreach (var handle in byRunId.Values.Where(h => h.IsActive && h.TriggerSource == "manual" && AdePaths.PathComparer.Equals(h.FlowPath, path)))
            {
                // The current set is copied to an array before the loop, because SetBreakpoint
                // changes it.
                foreach (var stale in handle.Debug.Breakpoints.ToArray())
                    if (!ids.Contains(stale)) handle.Debug.SetBreakpoint(stale, false);
                foreach (var id in ids) handle.Debug.SetBreakpoint(id, true);
            }
        }
        Changed?.Invoke();
        return new CommandReply();
    }

    private CommandReply ReadLogs(string project, AdeCommand command)
    {
        var handle = FindRun(project, command);
        // A run still in memory is read from the handle; otherwise a run id falls back to the
        // journal, and with neither the reply is an empty list.
        if (handle is not null) return new CommandReply { FlowLogs = handle.ReadLogs(command.Offset, command.Limit) };
        if (!string.IsNullOrEmpty(command.RunId))
            return new CommandReply { FlowLogs = db.ReadLogs(command.RunId!, command.Offset, command.Limit) };
        return new CommandReply { FlowLogs = Array.Empty<FlowLogRow>() };
    }

    private CommandReply ReadNodeOutput(string project, AdeCommand command)
    {
        var nodeId = command.NodeId ?? throw new ArgumentException("Missing nodeId.");
        var handle = FindRun(project, command);
        // Without a run, an empty placeholder output for the node is returned instead of an error.
        return new CommandReply
        {
            NodeOutput = handle?.ReadNodeOutput(nodeId)
                ?? new FlowNodeOutputReply(nodeId, "", "", Array.Empty<FlowPortSnapshot>(), null)
        };
    }

    /// <summary>The user opened this flow — if it has unseen results, now they have been seen.</summary>
    private CommandReply SeenCommand(string project, AdeCommand command)
    {
        // No flow path means nothing to mark. The resolved path stays unchanged when MarkSeen
        // resolves it again.
        if (!string.IsNullOrEmpty(command.FlowPath)) MarkSeen(project, ResolveProjectFlow(project, command.FlowPath));
        return new CommandReply();
    }

    // ---- authoring: validate / organize / create ---------------------------

    /// <summary>Validation diagnostics of a flow, for the editor.</summary>
    private CommandReply ValidateFlow(string project, AdeCommand command)
    {
        var path = ResolveProjectFlow(project, command.FlowPath);
        // Command.Text lets the editor validate unsaved text instead of the file on disk.
        var doc = LoadDocument(path, command.Text);
        // Severity is sent as a lowercase string, for example Warning becomes "warning".
        var diagnostics = runtime.Validator.Validate(doc).Select(d => new FlowValidationItem(
            d.Severity.ToString().ToLowerInvariant(), d.Code, d.NodeId, d.Port, d.Message)).ToArray();
        return new CommandReply { Validation = diagnostics };
    }

    /// <summary>Left-to-right layered positions; returns the rearranged flow text.</summary>
    private CommandReply OrganizeFlow(string project, AdeCommand command)
    {
        var path = ResolveProjectFlow(project, command.FlowPath);
        var doc = LoadDocument(path, command.Text);
        var positions = LayeredLayout.Compute(doc.Graph);
        // Nodes without a computed position keep their current coordinates.
        foreach (var node in doc.Graph.Nodes)
            if (positions.TryGetValue(node.Id, out var p)) doc.Graph.MoveNode(node.Id, p.Item1, p.Item2);
        // The rearranged flow is returned as text and is not written to disk.
        return new CommandReply { FlowText = runtime.Serializer.Serialize(doc) };
    }

    private CommandReply CreateFlow(string project, AdeCommand command)
    {
        // For example, the input "My Flow!.knodrflow" becomes "MyFlow", and blank text becomes
        // "new-flow".
        var name = SanitizeName(string.IsNullOrWhiteSpace(command.Text) ? "new-flow" : command.Text.Trim());
        var dir = Path.Combine(project, "flows");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name + ".knodrflow");
        // If the name is taken, numbered suffixes are tried from 2 upward: name-2, name-3 and so
        // on, until a free file is found.
        for (var i = 2; File.Exists(path); i++) path = Path.Combine(dir, $"{name}-{i}.knodrflow");
        // Passes the new path through the same containment and extension check as every other flow
        // path.
        var full = ResolveProjectFlow(project, path);
        var now = DateTimeOffset.UtcNow;
        // The document gets a new hex id, the file stem as its name, an empty description as the
        // third argument, identical created and modified times, an empty graph and no variables.
        var doc = new FlowDocument(
            new FlowMetadata(Guid.NewGuid().ToString("N"), Path.GetFileNameWithoutExtension(full), "", now, now),
            new GraphModel(runtime.Registry), new Dictionary<string, string>())
        { Format = FlowFormat.Yaml };
        File.WriteAllText(full, runtime.Serializer.Serialize(doc));
        return new CommandReply { FlowPath = full };
    }

    // ---- housekeeping ------------------------------------------------------

    private void PruneFinishedMemory()
    {
        lock (sync)
        {
            // Nothing is pruned up to 64 runs. Above that, the oldest finished runs that are not
            // the latest of their flow are removed to bring the count down to 48; for example, 70
            // entries remove up to 22.
            if (byRunId.Count <= 64) return;
            var latestSet = latestByFlow.Values.ToHashSet();
            // Active runs and latest runs are never removed, so fewer entries may go than the
            // target.
            foreach (var h in byRunId.Values.Where(h => !h.IsActive && !latestSet.Contains(h))
                .OrderBy(h => h.StartedAt).Take(byRunId.Count - 48).ToArray())
                byRunId.Remove(h.RunId);
        }
    }

    // ---- helpers -----------------------------------------------------------

    private FlowDocument LoadDocument(string path, string? textOverride)
    {
        // Text sent by the editor takes precedence over the saved file.
        var text = textOverride ?? File.ReadAllText(path);
        return runtime.Serializer.Deserialize(text, runtime.Registry);
    }

    /// <summary>Resolve a run: explicit id first, then the project's newest run of that flow.</summary>
    private FlowRunHandle? FindRun(string project, AdeCommand command)
    {
        lock (sync)
        {
            // An explicit run id must belong to this project; a missing or foreign id falls
            // through to the flow path lookup.
            if (!string.IsNullOrEmpty(command.RunId) && byRunId.TryGetValue(command.RunId!, out var h)
                && AdePaths.PathComparer.Equals(h.Project, project)) return h;
            if (!string.IsNullOrEmpty(command.FlowPath))
            {
                // An invalid path throws from inside the lock; the lock statement releases it as
                // the exception leaves.
                var path = ResolveProjectFlow(project, command.FlowPath);
                if (latestByFlow.TryGetValue(path, out var last) && AdePaths.PathComparer.Equals(last.Project, project))
                    return last;
            }
            return null;
        }
    }

    /// <summary>
    /// Sinks are nodes with no outgoing connection. For A→B and B→C the only sink is C, and an
    /// unconnected node is a sink as well.
    /// </summary>
    private static HashSet<string> FindSinks(GraphModel graph)
    {
        var hasOutgoing = graph.Connections.Select(c => c.FromNode).ToHashSet(StringComparer.Ordinal);
        return graph.Nodes.Where(n => !hasOutgoing.Contains(n.Id)).Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
    }

    private (FlowInvocation Invocation, IVariableSource Variables) BuildExecutionInputs(
        FlowDocument doc, AdeCommand command, string source)
    {
        // The entry is the first node that the registry marks as a flow entry; a graph without one
        // keeps an empty invocation.
        var entry = doc.Graph.Nodes.FirstOrDefault(n => runtime.Registry.IsFlowEntry(n.TypeId));
        var inputs = command.Inputs;
        Dictionary<string, string>? fallbackVars = null;
        var invocation = FlowInvocation.Empty;
        if (inputs is { Count: > 0 })
        {
            // For file triggers, every input also becomes a fallback variable, and only keys named
            // like the entry's output ports become invocation values. For example, {path, size}
            // with the entry outputs {path} gives the invocation {path} and the variables path and
            // size.
            if (source == "file")
            {
                fallbackVars = inputs;
                if (entry is not null)
                {
                    var declared = entry.Outputs.Select(p => p.Name).ToHashSet(StringComparer.Ordinal);
                    var values = inputs.Where(kv => declared.Contains(kv.Key))
                        .ToDictionary(kv => kv.Key, kv => (object?)kv.Value, StringComparer.Ordinal);
                    if (values.Count > 0) invocation = FlowInvocation.FromValues(values);
                }
            }
            else if (entry is not null)
                invocation = FlowInvocation.FromValues(inputs.ToDictionary(kv => kv.Key, kv => (object?)kv.Value, StringComparer.Ordinal));
            else
                fallbackVars = inputs;
        }
        return (invocation, BuildVariables(doc.Variables, command.Variables, fallbackVars));
    }

    /// <summary>
    /// Later sources win: document variables, then fallback, then overrides. For example, x=1 in
    /// the document, x=2 as fallback and x=3 as override yields x=3.
    /// </summary>
    private static IVariableSource BuildVariables(
        IReadOnlyDictionary<string, string> docVars, Dictionary<string, string>? overrides,
        Dictionary<string, string>? fallback = null)
    {
        // When all three sources are empty, the shared empty source is returned instead of a new
        // map.
        if (docVars.Count == 0 && (overrides is null || overrides.Count == 0) && (fallback is null || fallback.Count == 0))
            return DictionaryVariableSource.Empty;
        var map = new Dictionary<string, string>(docVars, StringComparer.Ordinal);
        if (fallback is not null) foreach (var (k, v) in fallback) map[k] = v;
        if (overrides is not null) foreach (var (k, v) in overrides) map[k] = v;
        return new DictionaryVariableSource(map);
    }

    /// <summary>
    /// The caller must hold sync; the result is a copied array, so it stays stable after the lock
    /// is released.
    /// </summary>
    private string[] BreakpointsLocked(string flowPath)
        => breakpoints.TryGetValue(flowPath, out var set) ? set.ToArray() : Array.Empty<string>();

    /// <summary>flowPath stays inside the project; returns the canonical absolute path.</summary>
    internal static string ResolveProjectFlow(string project, string flowPath)
    {
        if (string.IsNullOrWhiteSpace(flowPath)) throw new ArgumentException("Flow path is required.");
        // A relative path is resolved against the project root; an absolute path is kept as it is.
        var full = Path.GetFullPath(flowPath, project);
        var rel = Path.GetRelativePath(project, full);
        // The path is rejected if the relative form is rooted (another drive) or has a ".."
        // segment, or if the file lacks the .knodrflow extension. For example, "flows/a.knodrflow"
        // passes and "../a.knodrflow" throws.
        if (Path.IsPathRooted(rel) || rel.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Contains("..")
            || !full.EndsWith(".knodrflow", StringComparison.OrdinalIgnoreCase))
            throw new IOException(AdeText.Get("FileOutsideTheProject"));
        return full;
    }

    private static string SanitizeName(string raw)
    {
        // The extension is stripped case-insensitively before filtering, so it is not folded into
        // the stem.
        var stem = raw.EndsWith(".knodrflow", StringComparison.OrdinalIgnoreCase)
            ? raw[..^".knodrflow".Length] : raw;
        // Only letters, digits, '-' and '_' survive; a name with none of these falls back to
        // "new-flow".
        var safe = new string(stem.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());
        return safe.Length == 0 ? "new-flow" : safe;
    }

    /// <summary>Cancel everything and wait a bounded time for the runners to wind down.</summary>
    public async ValueTask DisposeAsync()
    {
        FlowRunHandle[] handles;
        lock (sync)
        {
            // Once closed is set, no new handle can be registered, so the copied array covers
            // every run.
            closed = true;
            handles = byRunId.Values.ToArray();
        }
        // Only active runs are aborted and cancelled; finished runs already have completed tasks.
        foreach (var h in handles.Where(h => h.IsActive)) { h.Debug.Abort(); try { h.Cts.Cancel(); } catch (ObjectDisposedException) { } }
        // Waits at most eight seconds in total; timeouts and runner exceptions are swallowed.
        try { await Task.WhenAll(handles.Select(h => h.Completion)).WaitAsync(TimeSpan.FromSeconds(8)).ConfigureAwait(false); }
        catch { /* shutdown is best-effort */ }
    }

    /// <summary>
    /// Carries the graph, the target node, the mode, the explicit inputs and the prior port values
    /// from StartSingleNode to the background runner.
    /// </summary>
    private sealed record SingleNodeRequest(GraphModel Graph, string NodeId, bool Replay,
        IReadOnlyDictionary<string, object?> Inputs, IReadOnlyDictionary<(string, string), object?> PriorPorts);
}
