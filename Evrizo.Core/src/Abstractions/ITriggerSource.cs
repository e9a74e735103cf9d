using System.Threading;

namespace Evrizo.Core.Abstractions;

/// <summary>
/// A flow-start trigger source (e.g. a polling timer) in its OWN
/// graph-domain shape, deliberately NOT an <see cref="INodeDefinition"/> /
/// <see cref="INodeExecutor"/> — nothing on this interface takes, or could
/// plausibly receive, a nodeId/inputs/context, because a source node has no
/// inbound data.
///
/// <para>
/// <b>Parameter set:</b> a source node's own parameters are STATIC user-set
/// config (never <c>{{node.key}}</c> refs — runtime per-item variation is the
/// IN-BAND job of a trigger <see cref="Message"/>). They may INCLUDE
/// <c>{{var.NAME}}</c> flow-variable refs. Each concrete source declares its
/// specific parameters through its own <see cref="Parameters"/> property (e.g.
/// <c>TimerNode</c>'s <c>intervalMs</c>/<c>maxIterations</c>) — nothing on this
/// interface assumes a fixed parameter set.
/// </para>
///
/// <para>
/// <b>Outputs:</b> a source node has no data inputs ever (<see cref="Outputs"/>
/// describes what it EMITS to the flow, NOT what it consumes). Fixed per type —
/// most source nodes have exactly one output (e.g. <c>Timer</c>'s "tick"), but
/// the interface does not hard-code that assumption.
/// </para>
/// </summary>
public interface ITriggerSource
{
    /// <summary>This source type's descriptor — stable <c>typeId</c>,
    /// display name, group.</summary>
    NodeDescriptor Descriptor { get; }

    /// <summary>What this source EMITS to the flow (never a consumed input —
    /// a source node has no input by construction). Fixed per type.
    /// Most source nodes have exactly one output (e.g. <c>Timer</c>'s "tick"), but
    /// the interface makes no such assumption.</summary>
    IReadOnlyList<PortDescriptor> Outputs { get; }

    /// <summary>This source's own declared parameters (static user-set
    /// config; never <c>{{node.key}}</c> refs into another node's output — only
    /// <c>{{var.NAME}}</c> refs are legal).</summary>
    IReadOnlyList<ParameterDescriptor> Parameters { get; }

    /// <summary>
    /// The source's own event/polling loop — owned by the runner's lifecycle
    /// for THIS source. It ends in one of two ways:
    /// <list type="bullet">
    /// <item><description>Whole-flow stop/abort: the runner's own
    /// run-scoped <paramref name="ct"/>.</description></item>
    /// <item><description>Iteration cap reached (<c>TimerNode</c> maxIterations): this is
    /// loop self-termination, NOT cancellation — the source returns normally from
    /// this call once the cap is hit.</description></item>
    /// </list>
    ///
    /// <paramref name="sink"/> (see <see cref="ITriggerSink"/>) is how this source
    /// emits seed Messages downstream; <paramref name="ctx"/> exposes
    /// the services this call needs without importing runner/engine internals.
    ///
    /// The <see cref="CancellationToken"/> comes last (CA1068).
    /// </summary>
    Task RunAsync(ITriggerSink sink, TriggerRunContext ctx, CancellationToken ct);
}
