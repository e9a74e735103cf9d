using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;

namespace Evrizo.Ade;

/// <summary>Materialize an already-sorted snapshot without exposing a live DynamicData collection to API serialization.</summary>
internal static class SortedSnapshot
{
    public static T[] By<T, TKey>(IEnumerable<T> items, Func<T, TKey> key, IComparer<TKey> comparer)
    {
        // Snapshot accessors should expose immutable values, not live DynamicData collections.
        using SourceList<(T Item, TKey Key, int Index)> sourceItems = new();
        // The key is computed once per item and stored with it.
        sourceItems.AddRange(items.Select((item, index) => (item, key(item), index)));
        var entryComparer = Comparer<(T Item, TKey Key, int Index)>.Create((left, right) =>
        {
            var comparison = comparer.Compare(left.Key, right.Key);
            // Ties on the key fall back to the input position, so items with equal keys keep their
            // input order even though the sort itself need not be stable.
            return comparison != 0 ? comparison : left.Index.CompareTo(right.Index);
        });
        // Bind fills sortedItems when Subscribe runs, so it can be copied right after; the copy
        // into a new array happens before the subscription and source list are disposed.
        using var subscription = sourceItems.Connect().Sort(entryComparer).Bind(out var sortedItems).Subscribe();
        return sortedItems.Select(entry => entry.Item).ToArray();
    }
}
