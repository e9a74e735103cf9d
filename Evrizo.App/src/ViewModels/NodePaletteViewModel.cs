using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Input;
using Evrizo.Core.Abstractions;
using ReactiveUI;

namespace Evrizo.App.ViewModels;

/// <summary>A row in the grouped palette list: a category and its descriptors.</summary>
public sealed class PaletteCategoryViewModel
{
    public PaletteCategoryViewModel(string name, IReadOnlyList<NodeDescriptor> nodes)
    {
        Name = name;
        Nodes = nodes;
    }

    public string Name { get; }
    public IReadOnlyList<NodeDescriptor> Nodes { get; }
}

/// <summary>The node palette. The available nodes are read from the registry once, when the palette is built.</summary>
public sealed class NodePaletteViewModel : ReactiveObject
{
    /// <summary>Search matches anywhere (contains, any case) across name + description. <see cref="Rebuild" /> groups by palette section.</summary>
    private string _searchText = "";

    public NodePaletteViewModel(INodeRegistry registry, ICommand addNodeCommand)
    {
        AddNodeCommand = addNodeCommand;
        // The list is captured once, so nodes added to the registry later never appear in this
        // palette.
        _all = registry.AvailableNodes
            .Where(d => !registry.IsFlowEntry(d.TypeId) && !registry.IsFlowResult(d.TypeId)) // entry/result are not offered in the palette
            .Select(d => d.Descriptor)
            .ToList();

        // WhenAnyValue emits the current value on subscribe. Skip(1) drops it because the
        // synchronous Rebuild call below fills Categories before the constructor returns, rather
        // than after a scheduler hop.
        ReactiveUI.Primitives.LinqExtensions.ObserveOn(
                this.WhenAnyValue(x => x.SearchText)
                    .Skip(1), // initial state is set explicitly below
                RxSchedulers.MainThreadScheduler)
            .Subscribe(Rebuild);
        Rebuild(SearchText);
    }

    private readonly IReadOnlyList<NodeDescriptor> _all;
    public ICommand AddNodeCommand { get; }
    public ObservableCollection<PaletteCategoryViewModel> Categories { get; } = new();

    public string SearchText
    {
        get => _searchText;
        set => this.RaiseAndSetIfChanged(ref _searchText, value);
    }

    private void Rebuild(string search)
    {
        // A null or whitespace-only search counts as empty and lists every node.
        var term = search?.Trim() ?? "";
        var buckets = _all
            .Where(d => term.Length == 0
                        || d.DisplayName.Contains(term, StringComparison.OrdinalIgnoreCase)
                        || d.Description.Contains(term, StringComparison.OrdinalIgnoreCase))
            .GroupBy(d => GroupOf(d.Category).Name)
            .OrderBy(g => GroupOf(g.First().Category).Order) // semantic section order
            .Select(g => new PaletteCategoryViewModel(
                g.Key,
                g.OrderBy(d => GroupOf(d.Category).RowOrder).ToList())) // rows within a section follow their category's row order
            .ToList();

        // The same collection instance is cleared and refilled, so bindings to Categories stay
        // attached.
        Categories.Clear();
        foreach (var c in buckets)
        {
            Categories.Add(c);
        }
    }

    // node categories → one curated palette section, with a per-category row order.
    private static readonly Dictionary<string, (string Name, int Order, int RowOrder)> CategoryGroups = new()
    {
        ["Input"]      = ("I/O", 0, 0),
        ["Text"]       = ("I/O", 0, 1),
        ["Output"]     = ("I/O", 0, 2),
        ["Json"]       = ("I/O", 0, 3),
        ["Http"]       = ("Web & Files", 1, 0),
        ["File"]       = ("Web & Files", 1, 1),
        ["Shell"]      = ("Execution", 2, 0),
        ["Script"]     = ("Execution", 2, 1),
        ["Ai"]         = ("Ai", 3, 0),
        ["Logic"]      = ("Logic", 4, 0),
        ["Triggers"]   = ("Logic", 4, 1),
        ["Agent"]      = ("Agent", 5, 0),
        ["Git"]        = ("Git", 6, 0),
        ["Subflows"]   = ("Subflows", 7, 0),
        ["Scopes"]     = ("Scopes", 8, 0),
        ["Containers"] = ("Containers", 9, 0),
        ["Automation"] = ("Automation", 10, 0),
    };

    /// <summary>
    /// Unknown categories sort after every known section. OrderBy is stable, so several unknown
    /// ones keep the order in which they first appear.
    /// </summary>
    private static (string Name, int Order, int RowOrder) GroupOf(string category) =>
        CategoryGroups.TryGetValue(category, out var g) ? g : (category, int.MaxValue, 0); // unknown category → its own group, after the known ones
}
