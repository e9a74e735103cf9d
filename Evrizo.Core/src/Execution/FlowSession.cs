using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Graph;

namespace Evrizo.Core.Execution
{
    // The execution session. A session is a mailbox plus the long-running-source
    // lifecycle: the public Events stream is the scheduler's output funnelled through an
    // unbounded Channel to one single-reader drain, StopAsync/DrainAsync close ONE _sinkOpen
    // gate and deliver the request to the scheduler, and trigger sources run in Task.Run on
    // the shared pool beside the owner's RunAsync.
    public sealed class FlowSession : IFlowSession, IAsyncDisposable
    {
        private GraphModel _graph;
        private INodeRegistry _nodes;
        private ITriggerSourceRegistry _sources;
        private readonly ExecutionOptions _options;
        private readonly Subject<ExecutionEvent> _events;
        private readonly Dictionary<string, SemaphoreSlim> _manualSignals;

        // Read lock-free from source tasks (Emit) and UI-facing API calls.
        private volatile bool _sinkOpen;
        private CancellationTokenSource _sourcesCts;
        private CancellationTokenSource _ownerCts;
        private EagerScheduler _scheduler;
        private Task _ownerTask;
        private Task _drainTask;
        private Task _finalizeTask;
        private readonly object _finalizeLock;

        private Channel<ExecutionEvent> _channel;
        private readonly List<Task> _sourceTasks;
        private int _running;
        private volatile TaskCompletionSource _completion;

        // Sources created for this start; disposed during finalisation.
        private readonly List<ITriggerSource> _createdSources;

        public FlowSession(
            GraphModel graph,
            INodeRegistry nodes,
            ITriggerSourceRegistry sources,
            ExecutionOptions options)
        {
            _graph = graph;
            _nodes = nodes;
            _sources = sources;
            // Node status events are always forced on for a session, whatever the caller passed.
            _options = options with { EmitNodeStatus = true };
            _events = new Subject<ExecutionEvent>();
            _manualSignals = new Dictionary<string, SemaphoreSlim>();
            _finalizeLock = new object();
            _sourceTasks = new List<Task>();
            _completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _createdSources = new List<ITriggerSource>();
        }

        public IObservable<ExecutionEvent> Events
        {
            get { return _events; }
        }

        public bool IsRunning
        {
            get { return Volatile.Read(ref _running) == 1; }
        }

        public Task Completion
        {
            get { return _completion.Task; }
        }

        public Task StartAsync(CancellationToken ct)
        {
            // Only one start may be active; the flag returns to 0 only after finalisation or a
            // failed start.
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            {
                throw new InvalidOperationException("Session already running.");
            }

            // Reset potentially-stale state from a previous run before starting a new one.
            lock (_finalizeLock)
            {
                _finalizeTask = null;
            }

            // Each run gets its own completion, so awaiting Completion after a restart does not
            // see the previous run's result.
            _completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _createdSources.Clear();

            try
            {
            _channel = Channel.CreateUnbounded<ExecutionEvent>(
                new UnboundedChannelOptions { SingleReader = true });

            // The caller's token also ends the drain loop, so events still queued when it is
            // cancelled are never published.
            _drainTask = Task.Run(async () =>
            {
                await foreach (ExecutionEvent e in _channel.Reader.ReadAllAsync(ct).ConfigureAwait(false))
                {
                    try
                    {
                        // Events reach observers on this single drain task only, one at a time, so
                        // OnNext is never called concurrently.
                        _events.OnNext(e);
                    }
                    catch
                    {
                        // A throwing subscriber must not stop the drain.
                    }
                }
            }, ct);

            MetadataReducers reducers = MetadataReducers.Default(new MonotonicMessageIdSource());
            _scheduler = new EagerScheduler(
                _graph,
                _nodes,
                _options,
                e => _channel.Writer.TryWrite(e),
                reducers,
                _sources);
            // Separate token sources let the sources be cancelled while the scheduler keeps
            // running to process StopRequested and drain.
            _ownerCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _sourcesCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

            List<NodeModel> sourceNodes = _graph.Nodes.Where(n => _sources.IsSource(n.TypeId)).ToList();
            var live = new List<(string id, ITriggerSource source, TriggerRunContext ctx, ITriggerSink sink)>();
            foreach (NodeModel node in sourceNodes)
            {
                ITriggerSource source = _sources.Create(node.TypeId);
                _createdSources.Add(source);
                var sem = new SemaphoreSlim(0);
                // Overwrites by node id, so a duplicate id keeps only the last semaphore for
                // manual firing.
                _manualSignals[node.Id] = sem;
                IReadOnlyDictionary<string, string> parameters =
                    NodeInvocation.ResolveSourceParameters(node, _options.Variables);
                var ctx = new TriggerRunContext(
                    node.Id, parameters, _options.Clock, new SemaphoreGate(sem));
                var sink = new MailboxSink(node.Id, () => _sinkOpen, se => _scheduler.PostExternal(se));
                live.Add((node.Id, source, ctx, sink));
            }

            // The gate opens only after every sink exists and before any source task starts, so no
            // emit is lost to a closed gate at startup.
            _sinkOpen = true;

            // The scheduler is told of every live source before its loop starts, so it can wait
            // for their completion notices.
            _scheduler.SeedLiveSources(
                sourceNodes.Select(n => n.TypeId).ToList(),
                sourceNodes.Select(n => n.Id).ToList());

            _ownerTask = Task.Run(() => _scheduler.RunAsync(_ownerCts.Token), ct);

            foreach (var e in live)
            {
                Task t = Task.Run(() => e.source.RunAsync(e.sink, e.ctx, _sourcesCts.Token), ct);
                // Every source task, including cancelled ones, ends with exactly one
                // SourceCompleted or SourceFaulted posted for its node.
                _sourceTasks.Add(t.ContinueWith(
                    task =>
                    {
                        if (task.IsFaulted)
                        {
                            Exception inner = task.Exception == null ? null : task.Exception.InnerException;
                            // Cancellation counts as a normal completion, not a fault.
                            if (inner != null && !(inner is OperationCanceledException))
                            {
                                _scheduler.PostExternal(new SourceFaulted(e.id, inner.Message));
                                return;
                            }
                        }

                        _scheduler.PostExternal(new SourceCompleted(e.id));
                    },
                    TaskScheduler.Default));
            }

            // When the owner finishes, settle the session even if no one calls
            // StopAsync/DrainAsync. ObserveFinalize swallows errors — a faulted
            // FinalizeAsync is surfaced via Completion.
            _ownerTask.ContinueWith(
                _ => ObserveFinalize(),
                TaskScheduler.Default);

            return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                // Roll back a partially started session so _running is not left at 1.
                _sinkOpen = false;
                // Completing the writer ends the drain loop, if it has started.
                _channel?.Writer.TryComplete(null);

                // Dispose any trigger sources we already created.
                foreach (ITriggerSource source in _createdSources)
                {
                    if (source is IDisposable disposableSource)
                    {
                        try { disposableSource.Dispose(); } catch { }
                    }
                }

                _createdSources.Clear();
                DisposeSessionResources();
                _scheduler = null;
                _ownerTask = null;
                _drainTask = null;
                _channel = null;

                // Reset before faulting Completion so an observer of the failure may restart at
                // once.
                Interlocked.Exchange(ref _running, 0);
                _completion.TrySetException(ex);
                throw;
            }
        }

        public Task StopAsync()
        {
            return EndAsync(graceful: false);
        }

        public Task DrainAsync()
        {
            return EndAsync(graceful: true);
        }

        private Task EndAsync(bool graceful)
        {
            if (Volatile.Read(ref _running) == 0)
            {
                return Task.CompletedTask;
            }

            // Closing the gate first stops further source emits reaching the scheduler before the
            // stop request.
            _sinkOpen = false;
            // The request carries graceful so the scheduler can finish in-flight work (drain) or
            // stop promptly (stop).
            _scheduler?.PostExternal(new StopRequested(graceful));
            _sourcesCts?.Cancel();

            return FinalizeAsync();
        }

        // Runs the settle routine in the background from the owner's completion observer.
        private async void ObserveFinalize()
        {
            try
            {
                await FinalizeAsync().ConfigureAwait(false);
            }
            catch
            {
                // Surfaced via Completion — never here.
            }
        }

        // Single-flight settle: the first caller (stop, or the owner observer) runs it;
        // later callers await the same task, so cleanup happens exactly once.
        private Task FinalizeAsync()
        {
            Task task;
            lock (_finalizeLock)
            {
                if (_finalizeTask == null)
                {
                    _finalizeTask = RunFinalizeAsync();
                }

                task = _finalizeTask;
            }

            return task;
        }

        // Completes the end signal once the owner finished and both other lifecycles
        // have cleaned up.
        private async Task RunFinalizeAsync()
        {
            // Captured first so that a restart that swaps _completion cannot receive this run's
            // result.
            TaskCompletionSource completion = _completion;
            Exception ownerFault = null;

            try
            {
                if (_ownerTask != null)
                {
                    await _ownerTask.ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled session ends via the Stop/Drain path — not a fault.
            }
            catch (Exception ex)
            {
                ownerFault = ex;
            }

            // Repeated here because the owner can finish on its own, without a stop call.
            _sinkOpen = false;
            _sourcesCts?.Cancel();

            try
            {
                // Waits for the continuations, so each source's completion notice is posted before
                // the channel closes.
                await Task.WhenAll(_sourceTasks).ConfigureAwait(false);
            }
            catch
            {
                // Source task faults are reported via SourceFaulted; settle regardless.
            }

            // Completed only after sources stop so their final events still reach the drain.
            _channel?.Writer.TryComplete(null);

            if (_drainTask != null)
            {
                try
                {
                    await _drainTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // The caller's token ended the drain — settle regardless.
                }
            }

            // Source teardown runs before session resources are disposed and before
            // _running is reset, so no new start can begin while disposers finish.
            await DisposeSourcesAsync().ConfigureAwait(false);

            DisposeSessionResources();
            Interlocked.Exchange(ref _running, 0);

            if (ownerFault != null)
            {
                completion.TrySetException(ownerFault);
                // Rethrows so StopAsync and DrainAsync callers observe the owner's fault as well
                // as Completion.
                ExceptionDispatchInfo.Throw(ownerFault);
            }

            completion.TrySetResult();
        }

        private async Task DisposeSourcesAsync()
        {
            foreach (ITriggerSource source in _createdSources)
            {
                // An async-disposable source is disposed only asynchronously, never twice through
                // IDisposable.
                if (source is IAsyncDisposable asyncDisposable)
                {
                    try
                    {
                        await asyncDisposable.DisposeAsync().ConfigureAwait(false);
                    }
                    catch
                    {
                        // Source disposal failure must not strand the session.
                    }

                    continue;
                }

                if (source is IDisposable disposable)
                {
                    try { disposable.Dispose(); } catch { }
                }
            }

            _createdSources.Clear();
        }

        private void DisposeSessionResources()
        {
            foreach (SemaphoreSlim sem in _manualSignals.Values)
            {
                sem.Dispose();
            }

            _manualSignals.Clear();
            _sourceTasks.Clear();
            _sourcesCts?.Dispose();
            _ownerCts?.Dispose();
            _sourcesCts = null;
            _ownerCts = null;
        }

        /// <summary>
        /// Firing while stopped, closing or for an unknown or non-source node id is silently
        /// ignored.
        /// </summary>
        public void FireManualTrigger(string nodeId)
        {
            SemaphoreSlim sem;
            if (Volatile.Read(ref _running) == 1 && _sinkOpen &&
                _manualSignals.TryGetValue(nodeId, out sem))
            {
                // Each call adds one permit, so repeated fires before the source waits are all
                // counted and later consumed one by one.
                sem.Release();
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Stops before disposing the subject so the drain never publishes to a disposed
            // Subject.
            if (Volatile.Read(ref _running) == 1)
            {
                await StopAsync().ConfigureAwait(false);
            }

            _events.Dispose();
        }

        // A gate backed by the UI-fired manual semaphore.
        private sealed class SemaphoreGate : IManualTriggerGate
        {
            private readonly SemaphoreSlim _sem;

            public SemaphoreGate(SemaphoreSlim sem) { _sem = sem; }

            public Task WaitAsync(CancellationToken ct) { return _sem.WaitAsync(ct); }
        }

        // The sink handed to each source: emits are posted to the scheduler while the
        // session's sink gate is open.
        private sealed class MailboxSink : ITriggerSink
        {
            private readonly string _nodeId;
            private readonly Func<bool> _isOpen;
            private readonly Action<SchedulerEvent> _post;

            public MailboxSink(string nodeId, Func<bool> isOpen, Action<SchedulerEvent> post)
            {
                _nodeId = nodeId;
                _isOpen = isOpen;
                _post = post;
            }

            /// <summary>
            /// Emits after the gate closes are dropped, not queued.
            /// </summary>
            public void Emit(Message message)
            {
                if (_isOpen())
                {
                    _post(new TriggerEmitted(_nodeId, message));
                }
            }
        }
    }
}
