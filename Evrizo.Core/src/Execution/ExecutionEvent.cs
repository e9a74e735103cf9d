using Evrizo.Core.Abstractions;

namespace Evrizo.Core.Execution;

/// <summary>
/// Base of every event a run publishes on <see cref="IGraphExecutor.Events"/> and
/// <see cref="IFlowSession.Events"/>.
/// </summary>
public abstract record ExecutionEvent;

/// <summary>
/// A pull/native bridge opened a new activation for a node. Attempt is zero-based across retry activations of the
/// same node visit.
/// </summary>
public sealed record ActivationStarted(string NodeId, int Activation, int Attempt) : ExecutionEvent;

/// <summary>A native node emitted output while its current activation was running.</summary>
public sealed record NodeOutputReceived(
    string NodeId,
    int Activation,
    OutputStream Stream,
    string Text) : ExecutionEvent;

/// <summary>A pull/native bridge closed its current activation.</summary>
public sealed record ActivationEnded(
    string NodeId,
    int Activation,
    ActivationOutcome Outcome,
    long ElapsedMs,
    string? Error) : ExecutionEvent;

/// <summary>
/// Engine-owned emission point for one tool activation.
/// The owner of this instance closes it; nodes can write to it but cannot close the sink.
/// </summary>
internal sealed class NodeOutputSink : INodeOutput
{
    /// <summary>
    /// Per-stream admission cap. Chosen so a runaway process cannot exhaust memory: large enough that no realistic
    /// tool is throttled, small enough that the worst case is bounded to three times this. When a stream crosses
    /// its cap the sink publishes a single truncation marker and mutes that stream only, so the other streams keep
    /// flowing and the operator sees that output was lost rather than silently missing.
    /// </summary>
    public const long DefaultMaxBytesPerStream = 10 * 1024 * 1024;

    /// <summary>Published once, as its own event, when a stream is truncated.</summary>
    public const string TruncatedMarker = "…[evrizo: live output truncated]";

    /// <summary>Published once, forced past the bound, when the consumer's backlog drops any line.</summary>
    public const string BacklogMarker = "…[evrizo: live output dropped — consumer backlog]";

    private readonly string _nodeId;
    private readonly int _activation;
    private readonly Action<ExecutionEvent> _emit;
    private readonly OutputBudget? _budget;
    private readonly long _maxBytesPerStream;
    private readonly object _gate = new();
    /// <summary>
    /// These arrays are indexed by (int)OutputStream, which assumes the enum has exactly three
    /// values, 0 to 2. Any other value throws here, and the catch in Write swallows it.
    /// </summary>
    private readonly long[] _admitted = new long[3];
    private readonly bool[] _truncated = new bool[3];
    /// <summary>
    /// This is one flag per activation and is shared by all streams. The first backlog drop on any
    /// stream uses up the marker.
    /// </summary>
    private bool _backlogMarked;
    private bool _closed;

    public NodeOutputSink(
        string nodeId,
        int activation,
        Action<ExecutionEvent> emit,
        OutputBudget? budget,
        long maxBytesPerStream = DefaultMaxBytesPerStream)
    {
        _nodeId = nodeId;
        _activation = activation;
        _emit = emit;
        _budget = budget;
        _maxBytesPerStream = maxBytesPerStream;
    }

    public bool IsEnabled => true;

    public void Write(OutputStream stream, string text)
    {
        // Nothing emitted here may escape as an exception: a diagnostic that cannot be delivered must be dropped,
        // never fatal to the writer.
        try
        {
            lock (_gate)
            {
                if (_closed)
                {
                    return;
                }

                // The check and update below run under _gate, so concurrent writers to one stream
                // cannot both pass the cap.
                var slot = (int)stream;
                if (_truncated[slot])
                {
                    // Once a stream is truncated it stays truncated for this activation. Re-admitting after a
                    // marker would interleave the node's own words with the marker and make the record lie.
                    return;
                }

                // Account the line's UTF-8 size plus its separator, which is what actually reaches the consumer.
                var lineBytes = OutputBudget.SizeOf(text) + 1;
                // The line that would cross the cap is itself dropped, not cut. A single line
                // larger than the cap truncates the stream on its first write.
                if (_admitted[slot] + lineBytes > _maxBytesPerStream)
                {
                    // The flag is set before publishing, so even if the marker's emit throws, the
                    // stream stays muted and the marker is never retried.
                    _truncated[slot] = true;

                    // Forced: if the consumer is exactly the thing that is stalled, dropping the marker here
                    // would truncate the stream and announce nothing.
                    Publish(stream, TruncatedMarker, force: true);
                    return;
                }

                // A dropped line never counts toward the per-stream cap, so backlog drops cannot
                // push a stream into truncation.
                if (!Publish(stream, text))
                {
                    // The consumer is not keeping up and the global bound has refused this line. Account
                    // nothing — the line is gone either way — and tell the operator once per activation.
                    if (_backlogMarked)
                    {
                        return;
                    }

                    _backlogMarked = true;
                    Publish(stream, BacklogMarker, force: true);
                    return;
                }

                // Only lines the budget accepted are counted here. Markers are never counted.
                _admitted[slot] += lineBytes;
            }
        }
        catch
        {
            // Already dropping; the event is diagnostic and must never become an exception for the writer.
        }
    }

    /// <summary>
    /// Detaches the sink. Writes afterwards are ignored without publishing and without moving any counter, so a
    /// node still holding a reference cannot keep an activation open by writing to it.
    /// </summary>
    public void Close()
    {
        lock (_gate)
        {
            // Events already published keep their budget reservations. Closing releases nothing.
            _closed = true;
        }
    }

    private bool Publish(OutputStream stream, string text, bool force = false)
    {
        var evt = new NodeOutputReceived(_nodeId, _activation, stream, text);
        // Without a budget every publish succeeds, so the backlog marker can never fire.
        if (_budget is null)
        {
            _emit(evt);
            return true;
        }

        // This counts the text bytes only, without the separator that the per-stream cap counts.
        var size = OutputBudget.SizeOf(text);
        if (force)
        {
            // A forced reservation may push the pending bytes and items past their limits. Later
            // TryReserve calls then fail until the consumer releases enough.
            _budget.ForceReserve(size);
        }
        else if (!_budget.TryReserve(size))
        {
            return false;
        }

        try
        {
            _emit(evt);
        }
        catch
        {
            // The handler could not be queued, so nothing downstream will ever Release this reservation.
            _budget.Release(size);
            throw;
        }

        return true;
    }
}

/// <summary>
/// Global backpressure for activation output, shared by every native node and released by the consumer as it
/// drains.
/// </summary>
/// <remarks>
/// The per-activation sinks bound each node's own output. Nothing else bounds the sum: many activations can run at
/// once, and their events can pile up faster than the consuming side drains them. Reserving here, at the emission
/// seam, chokes the offender before its events join the shared pile: a reservation that cannot be granted is
/// dropped from the <i>live</i> stream only.
/// </remarks>
internal sealed class OutputBudget(long maxBytes, int maxItems)
{
    /// <summary>
    /// Sized for thousands of lines across a parallel fan-out.
    /// </summary>
    public const long DefaultMaxBytes = 8 * 1024 * 1024;

    /// <summary>Secondary bound, because event count is what the consumer pays for, not bytes.</summary>
    public const int DefaultMaxItems = 20_000;

    private readonly object _gate = new();
    private long _bytes;
    private int _items;

    public static OutputBudget CreateDefault() => new(DefaultMaxBytes, DefaultMaxItems);

    public static int SizeOf(string text) => System.Text.Encoding.UTF8.GetByteCount(text);

    public long PendingBytes { get { lock (_gate) { return _bytes; } } }

    public int PendingItems { get { lock (_gate) { return _items; } } }

    /// <returns><see langword="false"/> when the line must be dropped from the live stream rather than queued.</returns>
    public bool TryReserve(int bytes)
    {
        lock (_gate)
        {
            // The item count and the byte total are each checked on their own, and either one can
            // refuse the line. A zero-byte line still takes one item.
            if (_items + 1 > maxItems || _bytes + bytes > maxBytes)
            {
                return false;
            }

            _items++;
            _bytes += bytes;
            return true;
        }
    }

    /// <summary>Unconditional, for marker lines: they must get through even when the budget is what is full.</summary>
    public void ForceReserve(int bytes)
    {
        lock (_gate)
        {
            // No limit is checked here, so _items and _bytes may go above maxItems and maxBytes.
            _items++;
            _bytes += bytes;
        }
    }

    /// <summary>
    /// Returns one reserved event to the budget.
    /// </summary>
    public void Release(int bytes)
    {
        lock (_gate)
        {
            // Each Release must match one earlier reservation of the same size. An extra release
            // drives the counters below zero and lets more through than the bounds allow.
            _items--;
            _bytes -= bytes;
        }
    }
}
