using Evrizo.Core.Abstractions;

namespace Evrizo.Core.Execution;

/// <summary>A run-wide increasing counter.</summary>
internal sealed class MonotonicMessageIdSource
{
    private long _last;

    public long Next() => Interlocked.Increment(ref _last);
}

/// <summary>
/// How the metadata of the messages an activation consumed combine into the metadata its
/// outputs carry. Loop frames, the parts frame and scope markers pass through (consumed messages
/// of one activation agree on them); the inputs' <c>msg:seq</c> values are dropped and the
/// merge carries a fresh one from the run's counter; for any other key the message consumed
/// last wins.
/// </summary>
internal sealed class MetadataReducers
{
    private const string SeqKey = "msg:seq";
    private readonly MonotonicMessageIdSource _ids;

    private MetadataReducers(MonotonicMessageIdSource ids)
    {
        _ids = ids;
    }

    public static MetadataReducers Default(MonotonicMessageIdSource ids) => new(ids);

    public MessageMetadata Merge(IReadOnlyList<MessageMetadata> metadata)
    {
        var merged = MessageMetadata.Empty;
        foreach (var m in metadata)
        {
            foreach (var key in m.Keys)
            {
                if (key == SeqKey) continue;
                if (m.TryGet(key, out var value)) merged = merged.With(key, value);
            }
        }
        return metadata.Count == 0 ? merged : merged.With(SeqKey, _ids.Next());
    }
}
