using System.Collections.Immutable;

namespace Evrizo.Core.Abstractions;

/// <summary>
/// Immutable string-keyed annotations on a message. The engine keeps its own entries here —
/// <c>msg:seq</c>, <c>loop:&lt;looperId&gt;</c> (<see cref="LoopFrame"/>), <c>parts</c>
/// (<see cref="PartsFrame"/>), <c>scope:&lt;scopeId&gt;</c> (<see cref="ScopeMarker"/>),
/// <c>merge:partial</c> — and sources add their own, such as <c>file.event</c>. Every change
/// returns a new instance.
/// </summary>
public sealed class MessageMetadata
{
    private readonly ImmutableSortedDictionary<string, object?> _entries;

    private MessageMetadata(ImmutableSortedDictionary<string, object?> entries) => _entries = entries;

    public static MessageMetadata Empty { get; } = new(ImmutableSortedDictionary.Create<string, object?>(StringComparer.Ordinal));

    /// <summary>The keys in ordinal order.</summary>
    public IEnumerable<string> Keys => _entries.Keys;

    /// <summary>A copy with <paramref name="key"/> set to <paramref name="value"/>.</summary>
    public MessageMetadata With(string key, object? value)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        return new MessageMetadata(_entries.SetItem(key, value));
    }

    /// <summary>A copy without <paramref name="key"/>; this instance when the key is absent.</summary>
    public MessageMetadata Without(string key)
    {
        var entries = _entries.Remove(key);
        return ReferenceEquals(entries, _entries) ? this : new MessageMetadata(entries);
    }

    public bool TryGet(string key, out object? value) => _entries.TryGetValue(key, out value);

    public override string ToString() => "{" + string.Join(", ", _entries.Select(e => e.Key + "=" + e.Value)) + "}";
}
