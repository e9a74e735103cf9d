/*
 * Connects keyboard and tap input on the session-history view to a HistoryViewModel taken from
 * DataContext, and each handler does nothing when DataContext is another type. Every open path
 * calls vm.OpenSelected, so the list's current selection decides which session opens.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace Evrizo.Ade;

/// <summary>
///     Searchable list of past sessions. Enter or a tap on a row opens the
///     selected session; Down moves focus from the search box into the list.
/// </summary>
public partial class HistoryPanel : UserControl {
    public HistoryPanel() {
        InitializeComponent();
        // Runs on each load, so returning to the panel puts focus back in the search box and
        // scrolls any kept selection into view.
        Loaded += (_, _) => {
            Search.Focus();
            if (Matches.SelectedItem is { } selected)
                Matches.ScrollIntoView(selected);
        };
    }

    private async void Reload(object? sender, RoutedEventArgs e) {
        if (DataContext is HistoryViewModel vm)
            await vm.Refresh();
    }

    private async void SearchKey(object? sender, KeyEventArgs e) {
        // Down is taken only when a row is selected. With SelectedIndex at -1 the key passes on
        // unhandled. The row is scrolled into view before its container is looked up, and if no
        // container comes back, focus stays put.
        if (e.Key == Key.Down && Matches.SelectedIndex >= 0) {
            Matches.ScrollIntoView(Matches.SelectedItem!);
            (Matches.ContainerFromIndex(Matches.SelectedIndex) as ListBoxItem)?.Focus();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter && DataContext is HistoryViewModel vm) {
            // Handled must be set before the await, because an async void handler returns to the
            // event system at its first await.
            e.Handled = true;
            await vm.OpenSelected();
        }
    }

    private async void ListKey(object? sender, KeyEventArgs e) {
        if (e.Key != Key.Enter || DataContext is not HistoryViewModel vm)
            return;
        e.Handled = true;
        await vm.OpenSelected();
    }

    private async void OpenRow(object? sender, TappedEventArgs e) {
        if (e.Source is not Control source)
            return;
        // Only taps on a row or inside one open a session, so taps on empty list space do nothing.
        if (source is not ListBoxItem && source.FindAncestorOfType<ListBoxItem>() is null)
            return;
        if (DataContext is HistoryViewModel vm)
            await vm.OpenSelected();
    }
}
