using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Control;

/// <summary>
/// Bounded loop with three activation ports: <c>in</c> carrying the incoming
/// payload, <c>feedback</c> carrying the previous body output, and an optional
/// <c>break</c>. The node activates on any of them. Outputs are <c>loop</c> and
/// <c>done</c>; the <c>n</c> parameter sets the number of iterations.
/// </summary>
public sealed class LooperNode : INode
{
    public NodeDescriptor Descriptor { get; } = new(
        "control.loop", "Loop",
        "Repeats the body N times (bounded loop).",
        "Logic", Icon: "loop");

    public IReadOnlyList<PortDescriptor> Inputs { get; } = new PortDescriptor[]
    {
        new("in", PortKind.Json, Required: true, MaxConnections: 1),
        new("feedback", PortKind.Json, Required: true, MaxConnections: 1, true),
        new("break", PortKind.Json, Required: false, MaxConnections: 1, true),
    };
    public IReadOnlyList<PortDescriptor> Outputs { get; } = new PortDescriptor[]
    {
        new("loop", PortKind.Json),
        new("done", PortKind.Json),
    };
    /// <summary>
    /// The iteration count is stored as text with a default of "10"; the Integer editor only
    /// governs how it is entered.
    /// </summary>
    public IReadOnlyList<ParameterDescriptor> Parameters { get; } = new ParameterDescriptor[]
    {
        new("n", PortKind.Text, DefaultValue: "10", Label: "Iterations", Editor: ParameterEditor.Number),
    };

    /// <summary>
    /// Activates as soon as any one of the three ports has a payload, so each feedback arrival is
    /// its own activation. The port list and parameters passed in do not affect the result.
    /// </summary>
    public ActivationPolicy ActivationFor(IReadOnlyList<PortDescriptor> inputs,
        IReadOnlyDictionary<string, string> parameters)
        => ActivationPolicy.AnyOf("in", "feedback", "break");

    public Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct)
        => Task.FromResult(NodeResult.None);
}
