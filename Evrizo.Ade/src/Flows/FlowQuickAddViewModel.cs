/*
 * Drives a searchable popup for adding nodes at a chosen point. Open stores the target location
 * and shows the list, and each change to the search text re-filters the catalog into Items.
 * Picking an item, directly or by confirming the selection, closes the popup and passes the
 * descriptor and stored location to the insert callback. Every filter pass resets the selection to
 * the first visible item, so confirming right after typing takes the top-ranked match.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using Avalonia;
using Evrizo.Core.Abstractions;
using ReactiveUI;

namespace Evrizo.Ade.Flows;

public sealed class FlowQuickAddViewModel : ReactiveObject
{
    private readonly IReadOnlyList<NodeDescriptor> catalog;
    private readonly Action<NodeDescriptor, Point> insert;
    private bool isOpen;
    private NodeDescriptor? selectedItem;
    private Point targetLocation;
    private string searchText = "";

    public ObservableCollection<NodeDescriptor> Items { get; } = new();

    public FlowQuickAddViewModel(
        IReadOnlyList<NodeDescriptor> catalog,
        Action<NodeDescriptor, Point> insert
    )
    {
        this.catalog = catalog;
        this.insert = insert;
        SelectCommand = ReactiveCommand.Create<NodeDescriptor>(Select);
        ConfirmCommand = ReactiveCommand.Create(ConfirmSelected);
        CloseCommand = ReactiveCommand.Create(Close);
        // Fills Items before the first Open.
        Filter();
    }

    public ReactiveCommand<NodeDescriptor, Unit> SelectCommand { get; }

    public ReactiveCommand<Unit, Unit> ConfirmCommand { get; }

    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    public Point TargetLocation
    {
        get => targetLocation;
        private set => this.RaiseAndSetIfChanged(ref targetLocation, value);
    }

    public bool IsOpen
    {
        get => isOpen;
        private set => this.RaiseAndSetIfChanged(ref isOpen, value);
    }

    public NodeDescriptor? SelectedItem
    {
        get => selectedItem;
        set => this.RaiseAndSetIfChanged(ref selectedItem, value);
    }

    public string SearchText
    {
        get => searchText;
        set
        {
            // Null is stored as empty so Filter can trim it, and unchanged text skips
            // re-filtering, which would also reset the selection.
            var next = value ?? "";
            if (searchText == next) return;
            this.RaiseAndSetIfChanged(ref searchText, next);
            Filter();
        }
    }

    public void Open(Point location)
    {
        TargetLocation = location;
        SearchText = "";
        // Needed because the setter skips filtering when the text was already empty, which would
        // keep an older selection.
        Filter();
        IsOpen = true;
    }

    public void Close() => IsOpen = false;

    public void ConfirmSelected()
    {
        // With nothing selected, for example after a search that matches no node, confirming does
        // nothing and the popup stays open.
        if (SelectedItem is { } selected) Select(selected);
    }

    public void Select(NodeDescriptor descriptor)
    {
        IsOpen = false;
        insert(descriptor, TargetLocation);
    }

    private void Filter()
    {
        // A query that trims to empty, such as a few spaces, shows the whole catalog in its own
        // order.
        var query = searchText.Trim();
        IEnumerable<NodeDescriptor> filtered;
        if (!string.IsNullOrEmpty(query))
        {
            filtered = catalog
                .Where(d => Matches(d, query))
                .OrderByDescending(d => Score(d, query))
                .ThenBy(d => d.DisplayName, StringComparer.OrdinalIgnoreCase);
        }
        else
        {
            filtered = catalog;
        }

        CollectionItems.Update(Items, filtered.ToArray());
        SelectedItem = Items.FirstOrDefault();
    }

    private static bool Matches(NodeDescriptor d, string query) =>
        d.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase)
        || d.TypeId.Contains(query, StringComparison.OrdinalIgnoreCase)
        || d.Category.Contains(query, StringComparison.OrdinalIgnoreCase)
        || d.Description.Contains(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Description counts in Matches but is never scored here. For the query "add", a node named
    /// "Add Item" scores 3. It sorts ahead of a node that only mentions the word in its
    /// description, which scores 0.
    /// </summary>
    private static int Score(NodeDescriptor d, string query)
    {
        if (d.DisplayName.StartsWith(query, StringComparison.OrdinalIgnoreCase)) return 3;
        if (d.TypeId.StartsWith(query, StringComparison.OrdinalIgnoreCase)) return 2;
        if (d.Category.StartsWith(query, StringComparison.OrdinalIgnoreCase)) return 1;
        return 0;
    }
}
