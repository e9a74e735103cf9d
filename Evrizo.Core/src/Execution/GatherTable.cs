using Evrizo.Core.Abstractions;

namespace Evrizo.Core.Execution;

/// <summary>
/// A gather merge's open groups, keyed by the outer correlation and the scatter's parts id: the
/// parts received so far by index, the indices known dead, and whether the group was emitted.
/// </summary>
internal sealed class GatherTable
{
    private readonly Dictionary<(Correlation, string), Entry> _entries = new();

    internal sealed class Entry
    {
        public bool CountKnown { get; set; }

        public int Count { get; set; }

        public bool Emitted { get; set; }

        /// <summary>Every index has either arrived or is dead.</summary>
        public bool IsComplete => CountKnown && Received.Count + Dead.Count >= Count;

        public SortedDictionary<int, Message> Received { get; } = new();

        public HashSet<int> Dead { get; } = new();
    }

    public IReadOnlyDictionary<(Correlation, string), Entry> Entries => _entries;

    public Entry GetOrCreate(Correlation outer, string partsId, out bool isNew)
    {
        isNew = !_entries.TryGetValue((outer, partsId), out var entry);
        if (isNew) _entries[(outer, partsId)] = entry = new Entry();
        return entry!;
    }

    public void Clear() => _entries.Clear();
}
