using Evrizo.Core.Abstractions;

namespace Evrizo.Core.Execution;

/// <summary>
/// Result of the loop analysis. The per-node input and output looper-id sets
/// are exposed separately so the control-value formation can look up
/// the output-side set on the producer and the input-side set on the receiver,
/// deriving the emit-set as their intersection.
///
/// All maps are total over the graph's nodes / ports — a missing key is
/// an internal-error fallback path, not a normal lookup.
/// </summary>
internal sealed class LoopAnalysisResult
{
    /// <summary>
    /// Shared immutable fallback returned for unknown nodes; callers must never mutate it, since
    /// every miss hands out the same instance.
    /// </summary>
    private static readonly IReadOnlySet<string> Empty = new HashSet<string>();

    /// <summary>
    /// Keyed by node id only: a node's inputs share one loop set, whereas outputs are looked up per
    /// port below.
    /// </summary>
    private readonly IReadOnlyDictionary<string, IReadOnlySet<string>> _inputLoopSet;
    /// <summary>
    /// Holds only ports whose set differs from the node's input set; any port absent here falls
    /// back to the input-side set.
    /// </summary>
    private readonly IReadOnlyDictionary<(string NodeId, string PortName), IReadOnlySet<string>> _outputLoopSet;

    /// <summary>
    /// The maps are stored as given, not copied, so the caller must not mutate them after
    /// construction.
    /// </summary>
    internal LoopAnalysisResult(
        IReadOnlyDictionary<string, IReadOnlySet<string>> inputLoopSet,
        IReadOnlyDictionary<(string NodeId, string PortName), IReadOnlySet<string>> outputLoopSet,
        IReadOnlyDictionary<string, IReadOnlyList<(string NodeId, string PortName)>> templateRefs,
        bool clean,
        bool cyclic)
    {
        // No null checks: a null map would only surface later, as a NullReferenceException on the
        // first lookup.
        _inputLoopSet = inputLoopSet;
        _outputLoopSet = outputLoopSet;
        TemplateRefs = templateRefs;
        Clean = clean;
        Cyclic = cyclic;
    }

    /// <summary>True when analysis succeeded; false when it encountered an error
    /// (e.g., a node with multiple loop-variant inputs). On error the cores
    /// transition to Faulted without executing any node.</summary>
    internal bool Clean { get; }

    /// <summary>True when the graph contains at least one cycle (an output
    /// port connects back to an input port of a node reachable from
    /// itself).</summary>
    internal bool Cyclic { get; }

    /// <summary>Per-node list of output ports whose payload contains {{node.port}}
    /// template references. Drives the per-invocation re-render path.
    /// Empty list means the node has no template-referenced outputs
    /// and may cache the rendered delta.</summary>
    internal IReadOnlyDictionary<string, IReadOnlyList<(string NodeId, string PortName)>> TemplateRefs { get; }

    /// <summary>
    /// The set of looper instances that arriving data on <paramref name="nodeId"/>'s
    /// inputs is iterated within. Empty for nodes not enclosed by any looper.
    /// Use this when computing per-invocation loop-set for a node, and as the
    /// looper-source for data formed at this node (clamp + emit-restriction).
    ///
    /// For looper nodes this is the set of looper-ids the looper BODY's resulting
    /// data carries — its own id is intentionally absent, because emissions on
    /// the "done" port are produced outside the loop and must clear that frame.
    /// Consumers downstream of the looper inherit this set via clamp.
    /// </summary>
    internal IReadOnlySet<string> InputLoopSet(string nodeId)
        => _inputLoopSet.GetValueOrDefault(nodeId, Empty);

    /// <summary>
    /// The set of looper instances the node's output on
    /// <paramref name="port"/> carries. May be a strict subset of the node's
    /// input-loop-set when the node is a transition (looper, cond, looper-end,
    /// cond-end) and the output port's contract ends/transitions one or more
    /// loops. For non-transition nodes, falls through to
    /// <see cref="InputLoopSet"/>.
    /// </summary>
    internal IReadOnlySet<string> OutputLoopSet(string nodeId, string port)
        => _outputLoopSet.TryGetValue((nodeId, port), out var s)
            ? s
            : InputLoopSet(nodeId);
}
