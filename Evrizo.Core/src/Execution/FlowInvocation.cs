using Evrizo.Core.Abstractions;

namespace Evrizo.Core.Execution;

/// <summary>
/// The artifacts a run is started with: one message per flow.input output port. The scheduler
/// rejects names the flow.input node does not declare and missing required ones.
/// </summary>
public sealed class FlowInvocation
{
    private FlowInvocation(IReadOnlyDictionary<string, Message> artifacts)
    {
        Artifacts = artifacts;
    }

    /// <summary>No artifacts.</summary>
    public static FlowInvocation Empty { get; } = new(new Dictionary<string, Message>());

    /// <summary>Port name → message.</summary>
    public IReadOnlyDictionary<string, Message> Artifacts { get; }

    /// <summary>Wraps each value into a message without metadata.</summary>
    public static FlowInvocation FromValues(IReadOnlyDictionary<string, object?> values) =>
        new(values.ToDictionary(kv => kv.Key, kv => new Message(kv.Value, MessageMetadata.Empty), StringComparer.Ordinal));
}
