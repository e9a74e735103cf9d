namespace Evrizo.Core.Abstractions;

/// <summary>What one activation hands a node: the messages on its wired inputs and its parameters
/// with templates already resolved.</summary>
public sealed class NodeExecutionInput
{
    public NodeExecutionInput(IReadOnlyDictionary<string, Message> inputs, IReadOnlyDictionary<string, string> parameters)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(parameters);
        Inputs = inputs;
        Parameters = parameters;
        Config = new ParameterBag(parameters);
    }

    /// <summary>The message on each input port that received one, keyed by port name.</summary>
    public IReadOnlyDictionary<string, Message> Inputs { get; }

    public IReadOnlyDictionary<string, string> Parameters { get; }

    /// <summary>The parameters, read by name.</summary>
    public ParameterBag Config { get; }

    /// <summary>Whether a message arrived on <paramref name="port"/>.</summary>
    public bool HasInput(string port) => Inputs.ContainsKey(port);

    /// <summary>The payload that arrived on <paramref name="port"/>, or null when none did.</summary>
    public object? Payload(string port) => Inputs.TryGetValue(port, out var message) ? message.Payload : null;
}
