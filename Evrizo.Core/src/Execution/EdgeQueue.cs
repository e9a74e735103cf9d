using Evrizo.Core.Abstractions;
using Evrizo.Core.Graph;

namespace Evrizo.Core.Execution;

/// <summary>
/// The bounded FIFO of one connection. Consumers take the oldest message that belongs to their
/// activation, so messages of other correlations keep their place.
/// </summary>
internal sealed class EdgeQueue
{
    private readonly List<Message> _messages = new();
    private readonly int _capacity;

    public EdgeQueue(EdgeId id, int capacity, int maxBurst)
    {
        Id = id;
        _capacity = capacity;
        MaxBurst = maxBurst;
    }

    public EdgeId Id { get; }

    public int FreeSlots => _capacity - _messages.Count;

    /// <summary>The most messages the source port emits at once; admission keeps this many free.</summary>
    public int MaxBurst { get; }

    public void Enqueue(Message message)
    {
        if (_messages.Count >= _capacity)
            throw new InvalidOperationException($"Edge {Id.Value} is full ({_capacity}).");
        _messages.Add(message);
    }

    public Message? PeekMatching(Func<Message, bool> predicate)
    {
        foreach (var m in _messages)
            if (predicate(m)) return m;
        return null;
    }

    public bool TryDequeueMatching(Func<Message, bool> predicate, out Message? message)
    {
        for (int i = 0; i < _messages.Count; i++)
        {
            if (!predicate(_messages[i])) continue;
            message = _messages[i];
            _messages.RemoveAt(i);
            return true;
        }
        message = null;
        return false;
    }
}
