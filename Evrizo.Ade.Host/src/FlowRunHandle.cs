/*
 * Collects the live and final state of one flow run from two producers, the executor's event
 * stream and the run's debugger, and serves copies of it to readers. OnExecutionEvent and
 * OnDebugEvent fold events into the per-node snapshots, captured streams, port values and log.
 * Finish or FinishSingleNode then closes the run and derives its result. Every method that touches
 * that mutable state takes the same lock, so a reader never sees a half-applied event. Snapshot,
 * ReadLogs, ReadNodeOutput and PortSnapshot return copies, and MarkSeen clears the finished
 * attention once a client has shown it.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Debug;
using Evrizo.Core.Execution;
using Evrizo.Core.Runs;
using Evrizo.Core.Serialization;
using Evrizo.Ade;
using Evrizo.Ade.Sessions;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade.Host;

/// <summary>
/// One run that is executing — or idle, still holding its paused state.
/// </summary>
/// <remarks>
/// <para>
/// Everything a client needs to pick the run up again is held here: the
/// per-node snapshots, the captured stdout/stderr, the global-port values,
/// the log, the finished state.
/// </para>
/// <para>
/// Each run has its own debugger. A run that hit a breakpoint keeps this
/// handle and its latest view until something resumes it.
/// </para>
/// </remarks>
internal sealed class FlowRunHandle
{
    /// <summary>Per-node captured stream cap — keep the snapshot reply bounded.</summary>
    const int MaxStreamChars = 262_144;

    /// <summary>
    /// Serializes producer events against reader calls; the state getters below take it too, so a
    /// state read cannot land between two fields of one event.
    /// </summary>
    readonly object gate = new();

    /// <summary>
    /// The identity properties read meta without the lock, because meta is only assigned in the
    /// constructor.
    /// </summary>
    public string RunId => meta.RunId;
    public string Project => meta.Project;
    public string FlowPath => meta.FlowPath;
    public string FlowName => meta.FlowName;
    public string TriggerSource => meta.TriggerSource;
    public string? TriggerId => meta.TriggerId;

    public DateTimeOffset StartedAt { get; }

    /// <summary>The task running the flow.</summary>
    public Task Completion { get; set; } = Task.CompletedTask;

    /// <summary>Cancels the flow.</summary>
    public CancellationTokenSource Cts { get; }

    /// <summary>
    /// This run's debugger. Breakpoints, pause, resume and step go through it,
    /// so they are per run.
    /// </summary>
    public DebugController Debug => debugController;

    /// <summary>Running, or sitting at a breakpoint. Everything else is finished.</summary>
    public bool IsActive
    {
        // Only "running" and "paused" count as active; Finish may store any other string.
        get { lock (gate) return state is "running" or "paused"; }
    }

    public bool IsPaused
    {
        get { lock (gate) return state == "paused"; }
    }

    public string State
    {
        get { lock (gate) return state; }
    }

    FlowRunMeta meta;
    DebugController debugController;

    // ----- mutable state — all of it guarded by gate -----

    readonly Dictionary<string, FlowNodeSnapshot> nodes = new(StringComparer.Ordinal);
    /// <summary>
    /// Captured text is keyed by node id, one buffer per stream, and each buffer is trimmed to
    /// MaxStreamChars by AppendOutputLocked.
    /// </summary>
    readonly Dictionary<string, StringBuilder> stdout = new(StringComparer.Ordinal);
    readonly Dictionary<string, StringBuilder> stderr = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by node id plus port name and written by NodeCompleted, Finish and FinishSingleNode;
    /// in Finish, the result's values overwrite ones collected from events.
    /// </summary>
    readonly Dictionary<(string NodeId, string Port), object?> portValues = new();
    readonly List<FlowLogRow> logs = new();
    /// <summary>
    /// Log sequence numbers are pre-incremented, so the first row gets 1.
    /// </summary>
    long seq;
    /// <summary>
    /// Bumped whenever output, port values or the final state change, so a client can compare
    /// revisions to tell whether to refetch.
    /// </summary>
    long outputRevision;

    string state = "running";
    DateTimeOffset? finishedAt;
    long? elapsedMs;
    string? error;
    string? failedNodeId;
    string? pausedNodeId;
    /// <summary>
    /// Input values already formatted as text by FormatValue, and present only while paused.
    /// </summary>
    Dictionary<string, string?>? pausedInputs;

    /// <summary>
    /// Set only by ExtractResultLocked, during Finish.
    /// </summary>
    bool hasResult;
    string? resultJson;
    /// <summary>
    /// The attention raised when the run ends; it stays until MarkSeen clears it.
    /// </summary>
    Attention? finished;

    public FlowRunHandle(FlowRunMeta meta, DebugController debug)
    {
        this.meta = meta;
        debugController = debug;
        // The start time is UTC and is the fallback base for elapsed time in Finish.
        StartedAt = DateTimeOffset.UtcNow;
        Cts = new CancellationTokenSource();
    }

    // ----- the producer side: the executor's event stream and the debugger -----

    /// <summary>
    /// Folds in one execution event: node status, output, a log row.
    /// A <see cref="DebugActivity"/> carries an <see cref="ExecutionEvent"/>
    /// and lands here too.
    /// </summary>
    public bool OnExecutionEvent(ExecutionEvent e)
    {
        lock (gate)
        {
            // The return value reports whether anything changed; an event that matches no case and
            // yields no log rows returns false.
            bool any = false;
            switch (e)
            {
                case NodeStarted s:
                    // Each status event replaces the node's whole snapshot, so a later event
                    // always wins over an earlier one.
                    nodes[s.NodeId] = new FlowNodeSnapshot(s.NodeId, "running", null, null);
                    any = true;
                    break;
                case NodeCompleted c:
                    nodes[c.NodeId] = new FlowNodeSnapshot(c.NodeId, "completed", c.ElapsedMs, null);
                    foreach (var pv in c.Result.Outputs)
                        portValues[(c.NodeId, pv.Key)] = ExtractPayload(pv.Value);
                    // Each completed output port is reduced to one value by ExtractPayload before
                    // it is stored.
                    outputRevision++;
                    any = true;
                    break;
                case NodeFailed f:
                    nodes[f.NodeId] = new FlowNodeSnapshot(f.NodeId, "failed", f.ElapsedMs, f.Error);
                    // ??= keeps the first node that failed; later failures update only their own
                    // snapshots.
                    failedNodeId ??= f.NodeId;
                    outputRevision++;
                    any = true;
                    break;
                case NodeStatusReported st:
                    nodes[st.NodeId] = new FlowNodeSnapshot(st.NodeId, st.Status, null, null);
                    any = true;
                    break;
                case NodeOutputReceived o:
                    // Only StdErr goes to stderr; every other stream value is captured as stdout.
                    AppendOutputLocked(o.Stream == OutputStream.StdErr ? stderr : stdout,
                        o.NodeId, o.Text);
                    outputRevision++;
                    any = true;
                    break;
            }
            // Log rows are added for every event, including types the switch above ignores.
            foreach (var row in RunLogFormatter.Format(e))
            {
                logs.Add(new FlowLogRow(++seq, DateTimeOffset.UtcNow, row.Level, row.NodeId, row.Message));
                any = true;
            }
            return any;
        }
    }

    /// <summary>
    /// Folds in one debug event: holds the run at a breakpoint, lets it go again,
    /// or forwards an execution event.
    /// </summary>
    public bool OnDebugEvent(DebugEvent e)
    {
        // Monitor locks are reentrant, so the DebugActivity branch can call OnExecutionEvent,
        // which locks gate again on the same thread, without deadlocking.
        lock (gate)
        {
            switch (e)
            {
                case BreakpointHit b:
                    state = "paused";
                    pausedNodeId = b.NodeId;
                    // Snapshot the inputs now, so a paused response after the node finished isn't stale.
                    pausedInputs = b.Inputs.ToDictionary(kv => kv.Key, kv => FormatValue(kv.Value), StringComparer.Ordinal);
                    // The node shows as "paused" until a later execution event for it replaces the
                    // snapshot.
                    nodes[b.NodeId] = new FlowNodeSnapshot(b.NodeId, "paused", null, null);
                    logs.Add(new FlowLogRow(++seq, DateTimeOffset.UtcNow, "info", b.NodeId,
                        $"paused on breakpoint at {b.NodeId}"));
                    return true;
                case Resumed r:
                    // Resumed and Stepped both return the run to "running" and drop the pause
                    // details.
                    state = "running";
                    pausedNodeId = null;
                    pausedInputs = null;
                    logs.Add(new FlowLogRow(++seq, DateTimeOffset.UtcNow, "info", r.NodeId,
                        $"resumed from {r.NodeId}"));
                    return true;
                case Stepped s:
                    state = "running";
                    pausedNodeId = null;
                    pausedInputs = null;
                    logs.Add(new FlowLogRow(++seq, DateTimeOffset.UtcNow, "info", s.NodeId,
                        $"stepped over {s.NodeId}"));
                    return true;
                case Aborted:
                    // Aborted clears the pause details but leaves state as it was; only Finish or
                    // another debug event changes it.
                    pausedNodeId = null;
                    pausedInputs = null;
                    logs.Add(new FlowLogRow(++seq, DateTimeOffset.UtcNow, "warn", null, "debug session aborted"));
                    return true;
                case DebugActivity a:
                    return OnExecutionEvent(a.Event);
                default:
                    // Debug events of any other type change nothing and return false.
                    return false;
            }
        }
    }

    /// <summary>Folds in the one terminal event a finished flow produces.</summary>
    public void Finish(string finalState, ExecutionResult? result, string? finalError)
    {
        lock (gate)
        {
            // finalState is stored as given; the attention switch below treats only "failed" and
            // "succeeded" specially.
            state = finalState;
            finishedAt = DateTimeOffset.UtcNow;
            pausedNodeId = null;
            pausedInputs = null;
            // The result's own timing is preferred; without a result, a run that started 2.5 s
            // earlier records 2500.
            elapsedMs = result?.ElapsedMs ?? (long)(finishedAt.Value - StartedAt).TotalMilliseconds;
            // An explicit error from the caller wins over the result's error.
            error = finalError ?? result?.Error;
            // The result's failed node wins; otherwise the first failure seen through events is
            // kept.
            failedNodeId = result?.FailedNodeId ?? failedNodeId;
            if (result is not null)
            {
                foreach (var pv in result.PortValues) portValues[pv.Key] = pv.Value;
                if (result.SkippedNodeIds is not null)
                    foreach (var id in result.SkippedNodeIds)
                        nodes.TryAdd(id, new FlowNodeSnapshot(id, "skipped", null, null));
                // Must run after the port merge and skipped marking, because the sink fallback
                // reads both.
                ExtractResultLocked(result);
            }
            outputRevision++;
            // A failed run always raises an attention, a successful one only when it was triggered
            // manually, and any other state raises none.
            finished = finalState switch
            {
                "failed" => new Attention(meta.Project, "", 0, "flow_failed")
                {
                    FlowPath = meta.FlowPath,
                    NodeId = failedNodeId,
                },
                "succeeded" when meta.TriggerSource == "manual" => new Attention(meta.Project, "", 0, "flow_finished")
                {
                    FlowPath = meta.FlowPath,
                },
                _ => null,
            };
        }
    }

    /// <summary>The single-node path: one node ran and the run ends with it.</summary>
    public void FinishSingleNode(string nodeId, NodeResult? result, string? finalError, long durationMs)
    {
        lock (gate)
        {
            finishedAt = DateTimeOffset.UtcNow;
            pausedNodeId = null;
            pausedInputs = null;
            elapsedMs = durationMs;
            // Success needs both a non-null result and NodeStatus.Success; a null result counts as
            // failure.
            if (result is not null && result.Status == NodeStatus.Success)
            {
                state = "succeeded";
                nodes[nodeId] = new FlowNodeSnapshot(nodeId, "completed", durationMs, null);
                foreach (var pv in result.Outputs)
                    portValues[(nodeId, pv.Key)] = ExtractPayload(pv.Value);
                logs.Add(new FlowLogRow(++seq, DateTimeOffset.UtcNow, "info", nodeId,
                    $"node {nodeId} completed ({durationMs}ms)"));
            }
            else
            {
                // The error text "cancelled" selects the cancelled state, and the node is then
                // shown as "skipped" rather than "failed".
                state = finalError == "cancelled" ? "cancelled" : "failed";
                error = finalError ?? result?.Error;
                failedNodeId = nodeId;
                nodes[nodeId] = new FlowNodeSnapshot(nodeId, state == "cancelled" ? "skipped" : "failed", durationMs, error);
                logs.Add(new FlowLogRow(++seq, DateTimeOffset.UtcNow, "error", nodeId,
                    $"node {nodeId} {state}: {error}"));
            }
            outputRevision++;
        }
    }

    // ----- reads -----

    /// <summary>The run has been seen in a terminal state — don't raise it again.</summary>
    public void MarkSeen()
    {
        // Only the terminal attention is cleared; WaitingAttention builds the paused attention
        // fresh on each call, so it is unaffected.
        lock (gate) finished = null;
    }

    /// <summary>A point-in-time copy of the global-port values.</summary>
    public IReadOnlyDictionary<(string NodeId, string Port), object?> PortSnapshot()
    {
        // The dictionary is copied so callers can enumerate it without the lock; the values
        // themselves are the same object references.
        lock (gate) return new Dictionary<(string, string), object?>(portValues);
    }

    /// <summary>What a paused or finished run wants to tell.</summary>
    public Attention? WaitingAttention()
    {
        // While paused, the paused attention takes precedence over any stored terminal one.
        lock (gate)
            return state == "paused"
                ? new Attention(meta.Project, "", 0, "flow_paused")
                {
                    FlowPath = meta.FlowPath,
                    NodeId = pausedNodeId,
                }
                : finished;
    }

    /// <summary>
    /// Breakpoints are supplied by the caller rather than stored here. Logs appear only as a count,
    /// so clients page through them with ReadLogs.
    /// </summary>
    public FlowRunView Snapshot(string[]? breakpoints)
    {
        lock (gate)
        {
            return new FlowRunView(meta.RunId, meta.Project, meta.FlowPath, state)
            {
                FlowName = meta.FlowName,
                TriggerSource = meta.TriggerSource,
                TriggerId = meta.TriggerId,
                TriggeredBySession = meta.TriggeredBySession,
                NotifyCoordinator = meta.NotifyCoordinator,
                StartedAt = StartedAt,
                FinishedAt = finishedAt,
                ElapsedMs = elapsedMs,
                Error = error,
                FailedNodeId = failedNodeId,
                PausedNodeId = pausedNodeId,
                PausedInputs = pausedInputs is null ? null : new Dictionary<string, string?>(pausedInputs),
                HasResult = hasResult,
                ResultJson = resultJson,
                Nodes = nodes.Values.ToArray(),
                Breakpoints = breakpoints,
                LogCount = logs.Count,
                OutputRevision = outputRevision,
                Finished = finished,
            };
        }
    }

    public FlowLogRow[] ReadLogs(int offset, int limit)
    {
        lock (gate)
        {
            // An offset below zero reads from the start and one past the end yields an empty
            // array. The limit is forced into 1..500, so 0 returns up to one row and 1000 returns
            // 500.
            int start = Math.Clamp(offset, 0, logs.Count);
            int take = Math.Clamp(limit, 1, 500);
            return logs.Skip(start).Take(take).ToArray();
        }
    }

    /// <summary>Everything, in order.</summary>
    public FlowLogRow[] AllLogs()
    {
        lock (gate) return logs.ToArray();
    }

    public FlowNodeOutputReply ReadNodeOutput(string nodeId)
    {
        lock (gate)
        {
            // A node with no captured output gets empty strings, not null.
            string stdoutText = stdout.TryGetValue(nodeId, out var so) ? so.ToString() : "";
            string stderrText = stderr.TryGetValue(nodeId, out var se) ? se.ToString() : "";
            // Ports are sorted by ordinal name and rendered as text, so replies are stable across
            // calls.
            var ports = portValues
                .Where(kv => kv.Key.NodeId == nodeId)
                .OrderBy(kv => kv.Key.Port, StringComparer.Ordinal)
                .Select(kv => new FlowPortSnapshot(kv.Key.NodeId, kv.Key.Port, FormatValue(kv.Value)))
                .ToArray();
            string? nodeError = nodes.TryGetValue(nodeId, out var snap) ? snap.Error : null;
            return new FlowNodeOutputReply(nodeId, stdoutText, stderrText, ports, nodeError);
        }
    }

    // ----- helpers (caller holds the lock) -----

    void ExtractResultLocked(ExecutionResult result)
    {
        // An explicit result is always serialized, but it counts as a result only if it is not
        // empty.
        if (result.HasResult)
        {
            resultJson = CanonicalResultJson.Serialize(result.Result, false);
            hasResult = !IsEmptyResult(result.Result);
            return;
        }
        // No result of its own: fall back to the values held by the completed,
        // non-skipped sink nodes of a successful run.
        if (result.Status != ExecutionStatus.Success) return;
        var skippedForTerminal = result.SkippedNodeIds ?? new HashSet<string>();
        // Only sink nodes that completed and were not skipped contribute to the fallback result.
        var terminalSinks = meta.SinkNodeIds
            .Where(id => !skippedForTerminal.Contains(id)
                         && nodes.TryGetValue(id, out var n) && n.Status == "completed")
            .ToArray();
        if (terminalSinks.Length == 0)
        {
            hasResult = false;
            return;
        }
        var fromPort = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var sink in terminalSinks)
        {
            foreach (var pv in portValues.Where(kv => kv.Key.NodeId == sink))
            {
                if (IsEmptyResult(pv.Value)) continue;
                // With one sink, keys are bare port names such as "out"; with sinks a and b, they
                // become "a.out" and "b.out". Empty values are dropped.
                fromPort[terminalSinks.Length == 1 ? pv.Key.Port : $"{sink}.{pv.Key.Port}"] = pv.Value;
            }
        }
        if (fromPort.Count > 0)
        {
            // The fallback result is plain serialization of the collected values, not the
            // canonical serializer used for explicit results.
            resultJson = JsonSerializer.Serialize(fromPort);
            hasResult = true;
        }
        else
        {
            // When every sink value was empty, hasResult is true only if some sink wrote no port
            // values at all; resultJson stays null.
            hasResult = terminalSinks.Any(s =>
                !portValues.Keys.Any(k => k.NodeId == s));
        }
    }

    /// <summary>Empty objects, blank strings, empty collections aren't results.</summary>
    static bool IsEmptyResult(object? value)
    {
        // Emptiness is checked recursively through dictionaries and sequences.
        switch (value)
        {
            case null:
                return true;
            case string s:
                return string.IsNullOrWhiteSpace(s);
            case JsonElement e:
                return e.ValueKind switch
                {
                    JsonValueKind.Null or JsonValueKind.Undefined => true,
                    JsonValueKind.String => string.IsNullOrWhiteSpace(e.GetString()),
                    JsonValueKind.Array => e.GetArrayLength() == 0,
                    JsonValueKind.Object => !e.EnumerateObject().Any(),
                    _ => false,
                };
            case IReadOnlyDictionary<string, object?> d:
                // A dictionary whose values are all empty is itself empty, so {"a": "", "b": null}
                // is not a result.
                return d.Count == 0 || d.Values.All(IsEmptyResult);
            case IEnumerable<object?> seq:
                // A sequence is empty when it has no non-empty element, which also covers a
                // sequence with no elements at all.
                return !seq.Any(v => !IsEmptyResult(v));
            default:
                return false;
        }
    }

    /// <summary>
    /// Chunks are joined with a newline, and the oldest characters are cut from the front. For
    /// example, a 262,000-character buffer plus a separator and 200 characters reaches 262,201, so
    /// the first 57 characters are removed.
    /// </summary>
    static void AppendOutputLocked(Dictionary<string, StringBuilder> map, string nodeId, string text)
    {
        if (!map.TryGetValue(nodeId, out var sb)) map[nodeId] = sb = new StringBuilder();
        if (sb.Length > 0) sb.Append('\n');
        sb.Append(text);
        if (sb.Length > MaxStreamChars)
            sb.Remove(0, sb.Length - MaxStreamChars);
    }

    /// <summary>The value carried by a port's messages — one message unwrapped, several as an array.</summary>
    static object? ExtractPayload(IReadOnlyList<Message> messages)
        => messages.Count switch
        {
            0 => null,
            1 => messages[0].Payload,
            _ => messages.Select(m => m.Payload).ToArray(),
        };

    /// <summary>The text for a piece of node data.</summary>
    static string FormatValue(object? value) => value switch
    {
        null => "",
        string s => s,
        JsonElement el => el.GetRawText(),
        _ => JsonSerializer.Serialize(value),
    };
}
