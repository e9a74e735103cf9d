/*
 * Declares a delay node with one required data input, one required data output and an optional
 * duration parameter that defaults to "1s". ExecuteAsync emits nothing itself; the hold is
 * described only by Timer, which names the duration parameter and the out port.
 */
using System.Collections.Generic;
using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Triggers;

/// <summary>Wall-clock held delay: suspends, then passes the message.</summary>
public sealed class DelayNode : INode
{
    public NodeDescriptor Descriptor { get; } = new("delay", "Delay", "Holds a message for a duration, then passes it on.",
        Category: "Triggers", Icon: "delay");
    public IReadOnlyList<PortDescriptor> Inputs { get; } = [new("in", PortKind.Data, Required: true)];
    public IReadOnlyList<PortDescriptor> Outputs { get; } = [new("out", PortKind.Data, Required: true)];
    public IReadOnlyList<ParameterDescriptor> Parameters { get; } = [
        new("duration", PortKind.Scalar, Required: false, Default: "1s", Label: "Duration",
            Editor: ParameterEditor.Duration),
    ];
    /// <summary>
    /// A new TimerSpec is built on each read; its first argument must match the "duration"
    /// parameter name.
    /// </summary>
    public TimerSpec? Timer => new("duration", "out");
    public Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct) =>
        Task.FromResult(NodeResult.None);
}
