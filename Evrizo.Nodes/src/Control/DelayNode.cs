using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Control;

/// <summary>Holds a message for a configurable interval before forwarding it.</summary>
public sealed class DelayNode : INode
{
    public NodeDescriptor Descriptor { get; } = new(
        Type: "delay", DisplayName: "Delay", Description: "Holds a message for a duration, then passes it on.",
        Category: "Triggers", Icon: "delay");

    public IReadOnlyList<PortDescriptor> Inputs { get; } =
        new[] { new PortDescriptor("in", PortKind.Data, Required: true) };
    public IReadOnlyList<PortDescriptor> Outputs { get; } =
        new[] { new PortDescriptor("out", PortKind.Data, Required: true) };

    public IReadOnlyList<ParameterDescriptor> Parameters { get; } = new[]
    {
        new ParameterDescriptor("duration", PortKind.Text, false, "1s", "Duration", Editor: ParameterEditor.Duration),
    };

    /// <summary>The delay is a timer driven by the <c>duration</c> parameter that
    /// resumes on the <c>out</c> port.</summary>
    public TimerSpec? Timer => new("duration", "out");

    public Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct)
    {
        // Nothing is emitted here; the message goes out on the out port only when the timer
        // described by Timer fires.
        return Task.FromResult(NodeResult.None);
    }
}
