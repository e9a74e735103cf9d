namespace Evrizo.Core.Abstractions;

/// <summary>
/// Outcome of one activation: the messages emitted per output port, or the failure. Warnings are
/// logged without failing the node; a scope operation opens or closes a process scope.
/// </summary>
public sealed record NodeResult
{
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<Message>> NoOutputs =
        new Dictionary<string, IReadOnlyList<Message>>(StringComparer.Ordinal);

    public NodeStatus Status { get; init; }

    /// <summary>The messages emitted on each output port, in order.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<Message>> Outputs { get; init; } = NoOutputs;

    public string? Error { get; init; }

    public IReadOnlyList<string>? Warnings { get; init; }

    public ScopeOp? ScopeOp { get; init; }

    /// <summary>Success without any output message.</summary>
    public static NodeResult None { get; } = new();

    public static NodeResult Failure(string error) => new() { Status = NodeStatus.Failed, Error = error };

    /// <summary>Success with one message carrying <paramref name="payload"/> on <paramref name="port"/>.</summary>
    public static NodeResult Emit(string port, object? payload) => Of(
        new Dictionary<string, IReadOnlyList<Message>>(StringComparer.Ordinal) { [port] = [new Message(payload)] });

    /// <summary>Success with the given messages per port.</summary>
    public static NodeResult Of(IReadOnlyDictionary<string, IReadOnlyList<Message>> outputs)
    {
        ArgumentNullException.ThrowIfNull(outputs);
        return new NodeResult { Outputs = outputs };
    }

    /// <summary>Success with one message per port, each carrying the given payload.</summary>
    public static NodeResult Success(IReadOnlyDictionary<string, object?> outputs)
    {
        ArgumentNullException.ThrowIfNull(outputs);
        var messages = new Dictionary<string, IReadOnlyList<Message>>(StringComparer.Ordinal);
        foreach (var (port, payload) in outputs)
            messages[port] = [new Message(payload)];
        return new NodeResult { Outputs = messages };
    }
}
