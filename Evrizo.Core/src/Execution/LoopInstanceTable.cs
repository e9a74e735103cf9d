using Evrizo.Core.Abstractions;

namespace Evrizo.Core.Execution;

/// <summary>
/// Bookkeeping for the loop nodes' per-instance frames. Each looper saw-in
/// connection is one instance with a stable minted id; this table records the
/// instance->outer-correlation map the looper resolves at Stop, plus
/// the instances actually still live when an outer barrier flushes, plus the
/// unfinished instances that carried an outstanding iteration body.
///
/// Owned by the looper core's executor; mutated only on that executor's synchronous
/// dispatch — the single-writer guarantee makes it lock-free.
/// </summary>
internal sealed class LoopInstanceTable
{
    /// <summary>
    /// Ids stay unique only within one table, and the counter is never reset, so ids from before a
    /// Clear are not reissued.
    /// </summary>
    private readonly string _looperId; // keys are looperId + '#' + unique counter
    private int _next;
    private readonly Dictionary<string, Correlation> _outerByInstance;
    /// <summary>
    /// At most one live instance per outer correlation: registering a second instance for the same
    /// outer replaces the first in this map.
    /// </summary>
    private readonly Dictionary<Correlation, string> _liveByOuter;
    /// <summary>
    /// Holds at most one pending iteration per instance; a later SetOutstanding overwrites an
    /// earlier one.
    /// </summary>
    private readonly Dictionary<string, int> _outstanding;

    public LoopInstanceTable(string looperId)
    {
        _looperId = looperId;
        _outerByInstance = [];
        _liveByOuter = [];
        _outstanding = [];
    }

    /// <summary>Mint a fresh instance id bound to an execution's outer correlation.
    /// The id does NOT become a live barrier participant until a looper registers it.</summary>
    public string Mint(Correlation outer)
    {
        // With looper id "L", successive mints give "L#0", "L#1", and so on.
        var id = $"{_looperId}#{_next++}";
        // Minted ids stay in this map until Clear, even after Retire, so TryGetOuter still
        // resolves retired ids.
        _outerByInstance[id] = outer;
        return id;
    }

    /// <summary>True only for the execution instance currently bound as "the" instance for its
    /// own outer — i.e. the one that holds the outer loop-per-execution slot. A loopback
    /// successor of that execution (cyclic loop) mints a *different* id bound to the *same*
    /// outer, so it is not live and must not drive a fresh loop-per-execution iteration.</summary>
    public bool IsLive(string instanceId) =>
        _liveByOuter.ContainsValue(instanceId);

    /// <summary>Register a live looper instance (on saw-in), enabling its
    /// participation in the control-frame clear and lookup.
    /// Private-by-convention — the looper Execute Core is the only intended caller.</summary>
    public void Register(string instanceId)
    {
        // Throws KeyNotFoundException if the id was never minted, or was minted before the last
        // Clear.
        var outer = _outerByInstance[instanceId]; // mint → bind ordering enforced by caller
        _liveByOuter[outer] = instanceId;
    }

    /// <summary>Retire a live looper instance, removing it from subsequent
    /// participation in the control-frame clear and lookup.
    /// Private-by-convention — the looper Execute Core is the only intended caller.</summary>
    public void Retire(string instanceId)
    {
        if (_outerByInstance.TryGetValue(instanceId, out var outer))
        {
            // This removes the outer's slot unconditionally, even when a newer instance now holds
            // it, so retiring a superseded id also unlives its successor.
            _liveByOuter.Remove(outer);
        }

        // Drop any stale unfinished entry so a later instance can't resurrect it.
        _outstanding.Remove(instanceId);
    }

    /// <summary>Stop: find the instance this execution is iterating under (if any).</summary>
    public bool TryGetLiveByOuter(Correlation outer, out string instanceId) =>
        _liveByOuter.TryGetValue(outer, out instanceId);

    /// <summary>Bind an instance id back to its outer correlation.</summary>
    public bool TryGetOuter(string instanceId, out Correlation outer) =>
        _outerByInstance.TryGetValue(instanceId, out outer);

    /// <summary>Record (on connect) that <paramref name="instanceId"/> is
    /// waiting on the iteration body for <paramref name="iteration"/>.</summary>
    public void SetOutstanding(string instanceId, int iteration) =>
        _outstanding[instanceId] = iteration;

    /// <summary>Did this instance carry an outstanding iteration body?</summary>
    public bool TryGetOutstanding(string instanceId, out int iteration) =>
        _outstanding.TryGetValue(instanceId, out iteration);

    /// <summary>The iteration body ended without emitting on "done", so the
    /// instance is not actually waiting. Drop it so a teardown-abandon stop doesn't
    /// falsely re-deliver a body.</summary>
    public void ClearOutstanding(string instanceId) =>
        _outstanding.Remove(instanceId);

    /// <summary>The live instances to clear, regardless of whether the barrier
    /// is an outer Stop or a Teardown (independent mechanism). Pure membership — whether
    /// a given barrier clears a given instance is decided elsewhere, not by which method
    /// is called.</summary>
    public IReadOnlyCollection<string> Live => _liveByOuter.Values;

    /// <summary>Reset the table on a graph Start for a fresh graph shape.</summary>
    public void Clear()
    {
        // All three maps are cleared together so that no live or outstanding entry can outlive its
        // instance's outer binding.
        _outerByInstance.Clear();
        _liveByOuter.Clear();
        _outstanding.Clear();
    }
}
