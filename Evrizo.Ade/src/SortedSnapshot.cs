/*
 * Sorts items stably by tagging each with its key and input index, pushing the tuples through a
 * DynamicData sorted binding, then copying the items out before the list and subscription are
 * disposed.
 */
using DynamicData;

namespace Evrizo.Ade;

/// <summary>Stable sort of a sequence into an array; equal keys keep their input order.</summary>
internal static class SortedSnapshot
{
	public static T[] By<T, TKey>(IEnumerable<T> items, Func<T, TKey> key, IComparer<TKey> comparer)
	{
		using var source = new SourceList<(T Item, TKey Key, int Index)>();
		source.AddRange(items.Select((item, index) => (item, key(item), index)));
		var order = Comparer<(T Item, TKey Key, int Index)>.Create((left, right) =>
		{
			var result = comparer.Compare(left.Key, right.Key);
			// Ties fall back to input position, so keys 2, 1, 2 at indices 0, 1, 2 come out in
			// index order 1, 0, 2.
			return result == 0 ? left.Index.CompareTo(right.Index) : result;
		});
		using var binding = source.Connect().Sort(order).Bind(out var sorted).Subscribe();
		return sorted.Select(entry => entry.Item).ToArray();
	}
}
