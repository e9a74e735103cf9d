using Evrizo.Core.Abstractions;
using Evrizo.Core.Execution;
using Evrizo.Core.Graph;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Evrizo.Core.Runs
{
    /// <summary>
    /// Adapts ONE graph run onto the event-driven envelope: executes the
    /// graph, consolidates its node lifecycle, status and scope teardown events into an ordered
    /// log stream, derives the summary from ExecutionResult, and saves it
    /// via the supplied IRunSnapshotStore. The consumer supplies the IRunSnapshotStore — production
    /// uses RunSnapshotStore; tests use a fake.
    /// </summary>
    /// <remarks>
    /// This adapter is the sole exception to "RunRecord is not part of the Graph Execution
    /// API": it consumes IGraphExecutor.Events from the outside, instead of being inserted into the
    /// execution core.
    /// </remarks>
    public sealed class RunRecorder
    {
        private readonly IClock _clock;

        public RunRecorder(IClock? clock = null)
        {
            _clock = clock ?? SystemClock.Instance;
        }

        /// <param name="executor">The core's per-run execution object.</param>
        /// <param name="graph">The graph to execute — the same GRF the terminal has open.</param>
        /// <param name="options">
        /// Run-start options forwarded to the core. The recorder never constructs
        /// ExecutionOptions itself: an ambient implementation stays the right default when the
        /// caller passes null.
        /// </param>
        /// <param name="info">Caller-supplied run metadata (flow identity, run id).</param>
        /// <param name="store">The IRunSnapshotStore the recorder saves through.</param>
        /// <param name="ct">Bounds the recorded execution only. The store save is deliberately
        /// uncancellable: once the run has an outcome we must not orphan it by cancelling the write.</param>
        public async Task<RunRecord> RecordAsync(
            IGraphExecutor executor, GraphModel graph,
            ExecutionOptions? options, RunInfo info,
            IRunSnapshotStore store, CancellationToken ct)
        {
            // ---- event subscription (the event API is the recorder's only fan-in) ----
            var logs = new List<LogLine>();
            var gate = new object();
            long seq = 0;
            var statuses = new Dictionary<string, string>(StringComparer.Ordinal);
            void AddLine(string level, string? nodeId, string message)
            {
                // Sequence numbers start at 1 and rise by one per line under the gate, so log
                // order never depends on clock resolution or timestamp ties.
                logs.Add(new LogLine(++seq, _clock.UtcNow, level, nodeId, message));
            }

            using IDisposable subscription = executor.Events.Subscribe(e =>
            {
                // Events may arrive on executor threads while the snapshot below reads the same
                // list, dictionary and counter, so every write happens under this lock.
                lock (gate)
                {
                    switch (e)
                    {
                        case NodeStarted started:
                            statuses[started.NodeId] = "running";
                            AddLine("info", started.NodeId, $"node {started.NodeId} started");
                            break;
                        case NodeCompleted nc:
                            statuses[nc.NodeId] = "completed";
                            AddLine("info", nc.NodeId, $"node {nc.NodeId} completed ({nc.ElapsedMs}ms)");
                            if (nc.Result.Warnings is { Count: > 0 } ws)
                            {
                                foreach (string w in ws)
                                    AddLine("warn", nc.NodeId, $"node {nc.NodeId}: {w}");
                            }
                            break;
                        case NodeFailed nf:
                            statuses[nf.NodeId] = "failed";
                            AddLine("error", nf.NodeId, $"node {nf.NodeId} failed: {nf.Error}");
                            break;
                        case NodeStatusReported ns:
                            // Reported statuses overwrite the lifecycle state, so a node's last
                            // event wins, whichever kind it was.
                            statuses[ns.NodeId] = ns.Status;
                            AddLine("info", ns.NodeId, $"node {ns.NodeId}: {ns.Status}");
                            break;
                        case ScopeTeardownStarted ts:
                            // Scope events carry no node id, so their lines have a null node id.
                            AddLine("info", null, $"scope '{ts.ScopeId}' teardown started ({ts.Reason})");
                            break;
                        case ScopeTeardownCompleted tc:
                            AddLine("info", null, $"scope '{tc.ScopeId}' teardown completed");
                            break;
                        case ScopeTeardownFailed tf:
                            AddLine("error", null, $"scope '{tf.ScopeId}' teardown FAILED: {tf.Error}");
                            break;
                        case GraphCompleted gc:
                            AddLine("info", null,
                                $"graph completed: {(gc.Result.Status == ExecutionStatus.Success ? "success" : "failed")} ({gc.Result.ElapsedMs}ms)");
                            break;
                    }
                }
            });

            // Taken after subscribing, so no event logged during the run precedes StartedAt.
            var started = _clock.UtcNow;
            ExecutionResult? result = null;
            string status;
            string? error;
            try
            {
                // Run-start options travel from the recorder to a per-run executor.
                // Repeated RecordAsync calls against one shared executor remain unsupported.
                result = await executor.ExecuteAsync(graph, options, ct).ConfigureAwait(false);
                // Any status other than Success maps to "failed"; the record knows only success,
                // failed and cancelled.
                status = result!.Status == ExecutionStatus.Success ? "success" : "failed";
                error = result.Error;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is caught before the general handler, so it records "cancelled"
                // rather than "failed"; result stays null, and the record then has no port values,
                // failures or result.
                status = "cancelled";
                error = "execution cancelled";
            }
            catch (Exception ex)
            {
                status = "failed"; // the run still produced a terminal record
                error = ex.Message;
            }

            // Snapshot the run-log out from under the recorder's subscriber gate before the
            // envelope is persisted.
            List<LogLine> captured;
            Dictionary<string, string> capturedStatuses;
            // Copies both collections under the gate; events arriving later still mutate the
            // originals, and the saved log and statuses must not change while the store writes
            // them.
            lock (gate)
            {
                captured = logs.ToList();
                capturedStatuses = new Dictionary<string, string>(statuses, StringComparer.Ordinal);
            }
            // Uses the executor's own timing when it returned; after cancellation or an exception
            // there is no result, so wall-clock time since start stands in.
            long elapsedMs = result?.ElapsedMs ?? (long)(_clock.UtcNow - started).TotalMilliseconds;

            // An empty list rather than null when there is no result, so PortValues is always
            // present in the record.
            var portValues = result is null
                ? new List<PortValueEntry>()
                : result.PortValues
                    .Select(kv => new PortValueEntry(kv.Key.NodeId, kv.Key.PortId, kv.Value))
                    .ToList();

            var record = new RunRecord(
                RunId: info.RunId,
                FlowId: info.FlowId,
                FlowName: info.FlowName,
                FlowPath: info.FlowPath,
                Status: status,
                StartedAt: started,
                ElapsedMs: elapsedMs,
                NodeStatuses: capturedStatuses,
                PortValues: portValues,
                FailedNodeId: result?.FailedNodeId,
                Failures: result?.Failures?.Select(f => new NodeFailureEntry(f.NodeId, f.Error)).ToList(),
                SkippedNodeIds: result?.SkippedNodeIds,
                Error: error,
                Result: result?.Result,
                HasResult: result?.HasResult == true);

            // A run that HAS a terminal outcome must leave a snapshot, so the save
            // is deliberately uncancellable: cancelling `ct` after the graph stops must not
            // orphan a finished result. Only failures of the save itself propagate.
            await store.SaveAsync(record, captured, CancellationToken.None).ConfigureAwait(false);
            // The returned record equals what was saved; a save failure throws before it, so
            // callers never get an unsaved record.
            return record;
        }
    }
}
