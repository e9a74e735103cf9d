/*
 * Serializable window state keyed by project path. Tabs and Active are views into the current
 * project's entry and are left out of JSON. Select must run before using them, or Open or Close,
 * because Current indexes the dictionary directly and throws for a missing key.
 */
using System.Text.Json.Serialization;
using Evrizo.Infrastructure.Local;

namespace Evrizo.Ade;

/// <summary>One tab's identity: its kind and id.</summary>
public sealed record TabKey(string Kind, string Id);

/// <summary>Selection plus order for one concrete opened project.</summary>
public sealed class ProjectTabs
{
	public TabKey? Selected { get; set; }
	public List<TabKey> Items { get; set; } = [];
}

/// <summary>Persisted window state: per-project tabs, the open project and preferences.</summary>
public sealed class WorkspaceTabs
{
	public string? Project { get; set; }
	public Dictionary<string, ProjectTabs> Projects { get; set; } = [];
	public bool SessionsExpanded { get; set; } = true;
	public bool FlowsExpanded { get; set; } = true;
	public string Language { get; set; } = "en";
	public bool Autostart { get; set; }
	public bool StopOnExit { get; set; }
	[JsonIgnore] public List<TabKey> Tabs => Current.Items;
	[JsonIgnore] public TabKey? Active => Current.Selected;

	private ProjectTabs Current => Projects[Project ?? ""];

	public void Select(string project)
	{
		// Reuses an existing key equal under the path comparer, so two spellings of one path share
		// a single entry.
		Project = Projects.Keys.FirstOrDefault(key => AdePaths.PathComparer.Equals(key, project)) ?? project;
		Projects.TryAdd(Project, new());
	}

	public void Open(TabKey key)
	{
		if (!Tabs.Contains(key)) Tabs.Add(key);
		Current.Selected = key;
	}

	public void Close(TabKey? key = null)
	{
		key ??= Active;
		if (key is null) return;
		var index = Tabs.IndexOf(key);
		if (index < 0) return;
		Tabs.RemoveAt(index);
		if (key != Active) return;
		// Closing the active tab selects the tab that slid into its slot, or the new last tab:
		// closing index 2 of 3 selects index 1.
		Current.Selected = Tabs.Count == 0 ? null : Tabs[Math.Clamp(index, 0, Tabs.Count - 1)];
	}
}
