using Evrizo.Core.Abstractions;

namespace Evrizo.Core.Execution;

/// <summary>
/// Every message committed on an output port, by (node, port, correlation): template references
/// read from it, and its snapshot (the last payload per port) becomes the run's port values.
/// </summary>
internal sealed class PortValueStore
{
    private readonly Dictionary<(string NodeId, string Port, Correlation Mc), Message> _messages = new();
    private readonly Dictionary<(string NodeId, string PortId), object?> _latest = new();

    public void Set(string nodeId, string port, Correlation mc, Message message)
    {
        _messages[(nodeId, port, mc)] = message;
        _latest[(nodeId, port)] = message.Payload;
    }

    public bool TryGetMessage(string nodeId, string port, Correlation mc, out Message? message)
    {
        if (_messages.TryGetValue((nodeId, port, mc), out var found))
        {
            message = found;
            return true;
        }
        message = null;
        return false;
    }

    public IReadOnlyDictionary<(string NodeId, string PortId), object?> Snapshot() =>
        new Dictionary<(string NodeId, string PortId), object?>(_latest);

    public void Clear()
    {
        _messages.Clear();
        _latest.Clear();
    }
}
