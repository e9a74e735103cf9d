/*
 * Base tab view model with a fixed key, a change-notifying title and active flag, and an
 * accessible name derived from the title and optional indicator. It also holds a helper that syncs
 * an observable collection to a list position by position.
 */
using ReactiveUI;

namespace Evrizo.Ade;

/// <summary>One canonical tab in the project-level Sessions and Flows lists.</summary>
public abstract class TabViewModel : ReactiveObject
{
	private string caption;
	private bool active;

	protected TabViewModel(TabKey key, string title)
	{
		Key = key;
		caption = title;
	}

	public TabKey Key { get; }

	public string Title
	{
		get => caption;
		protected set => this.RaiseAndSetIfChanged(ref caption, value);
	}

	public virtual SessionIndicator? Indicator => null;
	public virtual string Tip => AccessibleName;
	/// <summary>
	/// With title Build and indicator label Running this gives "Build · Running"; without an
	/// indicator it is just the title.
	/// </summary>
	public string AccessibleName => Indicator is null ? Title : $"{Title} · {Indicator.Label}";

	public bool IsActive
	{
		get => active;
		internal set => this.RaiseAndSetIfChanged(ref active, value);
	}
}

/// <summary>Update UI rows in place by position; only changed entries are replaced.</summary>
internal static class CollectionItems
{
	public static void Update<T>(System.Collections.ObjectModel.ObservableCollection<T> target, IReadOnlyList<T> items)
	{
		for (var index = 0; index < items.Count; index++)
		{
			// Reaching Count means the target ran out, so the item is appended. Equal entries are
			// left untouched to avoid replace notifications, and surplus trailing rows are removed
			// after the loop.
			if (index == target.Count)
				target.Add(items[index]);
			else if (!EqualityComparer<T>.Default.Equals(target[index], items[index]))
				target[index] = items[index];
		}
		while (target.Count > items.Count) target.RemoveAt(target.Count - 1);
	}
}
