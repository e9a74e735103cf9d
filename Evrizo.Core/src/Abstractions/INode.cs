namespace Evrizo.Core.Abstractions;

/// <summary>
/// A node implementation. Instances come fresh from a factory for each use, so they may hold
/// state for one run. The members with a body are the defaults the engine applies to every node;
/// a node overrides them by declaring a public member of the same shape.
/// </summary>
public interface INode
{
    NodeDescriptor Descriptor { get; }

    /// <summary>Inputs for default parameters (see <see cref="IDynamicPorts"/> for the rest).</summary>
    IReadOnlyList<PortDescriptor> Inputs { get; }

    /// <summary>Outputs for default parameters (see <see cref="IDynamicOutputs"/> for the rest).</summary>
    IReadOnlyList<PortDescriptor> Outputs { get; }

    IReadOnlyList<ParameterDescriptor> Parameters { get; }

    /// <summary>Runs one activation. Failures are returned as <see cref="NodeResult.Failure"/>.</summary>
    Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct);

    /// <summary>Which of the resolved inputs an activation waits for; by default all of them.</summary>
    ActivationPolicy ActivationFor(IReadOnlyList<PortDescriptor> inputs, IReadOnlyDictionary<string, string> parameters)
        => ActivationPolicy.AllOf(inputs.Select(p => p.Name).ToArray());

    /// <summary>Outputs of which a successful activation fills only some (branch outputs).</summary>
    IReadOnlyList<string> RoutingOutputs => [];

    /// <summary>Outputs whose messages are parts of one scattered whole.</summary>
    IReadOnlyList<string> ScatterOutputs => [];

    /// <summary>Set when the engine holds the message for a duration instead of executing the node.</summary>
    TimerSpec? Timer => null;

    /// <summary>How many times a failed activation is run again before <see cref="OnError"/> applies.</summary>
    int RetryCount => 0;

    OnError OnError => OnError.Stop;
}
