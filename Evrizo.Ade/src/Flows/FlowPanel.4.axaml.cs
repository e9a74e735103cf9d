/*
 * Connects this panel's sidebar and toolbar actions to the view model Vm: creating, renaming and
 * deleting flows, running or deleting trigger rows, refreshing the quick-add dropdown and adding
 * cron schedules. Most handlers are async void and first await a Prompt or Confirm dialog,
 * returning early on refusal or empty input before calling Vm. The static constructor passes
 * DraggableOrderList.TrackTarget the Items property, an accessor for it and a callback that calls
 * OnReorder.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.VisualTree;
using Evrizo.Shared;

namespace Evrizo.Ade.Flows;

public sealed partial class FlowPanel : UserControl
{
    static FlowPanel()
    {
        DraggableOrderList.TrackTarget(
            DraggableOrderList.ItemsProperty,
            p => p.Items,
            (p, _) => p.OnReorder());
    }

    // --- file sidebar ---

    private async void OnNewFlow(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // When ConfirmDiscard returns false, no prompt is shown and no flow is created.
        if (!ConfirmDiscard()) return;
        var name = await Prompt(GetLocalizationLabel("NewFlow"),
            placeholder: "flow-name", max: 32);
        // Null or empty input stops here, but whitespace-only input passes this check and reaches
        // NewFlow as an empty string after Trim.
        if (string.IsNullOrEmpty(name)) return;
        Vm.NewFlow(name.Trim());
    }

    // Ctrl+N → the same prompt path as the + button.
    public async void Create()
    {
        if (!ConfirmDiscard()) return;
        var name = await Prompt(GetLocalizationLabel("NewFlow"),
            placeholder: "flow-name", max: 32);
        if (string.IsNullOrEmpty(name)) return;
        Vm.NewFlow(name.Trim());
    }

    private async void OnRename(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (Vm.Document is null) return;
        // The prompt starts with the current document name filled in.
        var name = await Prompt(GetLocalizationLabel("Rename"),
            text: Vm.Document.Name, max: 32);
        if (string.IsNullOrEmpty(name)) return;
        Vm.RenameCurrent(name.Trim());
    }

    private async void OnDelete(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (Vm.Document is null) return;
        var confirm = await Confirm(GetLocalizationLabel("Delete"), GetLocalizationLabel("MoveToTrashTitle"), GetLocalizationLabel("Delete"));
        if (confirm) Vm.DeleteCurrent();
    }

    // Categories not yet shown, for the "…" dropdown.
    public void RefreshQuickAddPlus()
    {
        // Nothing happens if no ComboBox named QuickAddPlus is found; the list is a snapshot, so
        // it must be refreshed again after visibility changes.
        if (this.FindControl<ComboBox>("QuickAddPlus") is { } cb)
            cb.ItemsSource = Vm.QuickAdd.Where(c => !c.IsVisible).ToList();
    }

    private void OnRunTriggerNow(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Only buttons whose DataContext is a NodeRow act.
        if (sender is Button { DataContext: NodeRow node })
            Vm.RunTriggerNow(node);
    }

    private async void OnDeleteTrigger(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: NodeRow node }) return;
        var confirm = await Confirm(GetLocalizationLabel("Delete"),
            GetLocalizationLabel("DeleteTriggerTitle"), GetLocalizationLabel("Delete"));
        if (confirm) Vm.DeleteTrigger(node);
    }

    // --- automation (cron triggers) ---

    private void OnRunNow(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => Vm.RunNow();

    private async void OnAddCron(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var spec = await Prompt(GetLocalizationLabel("NewSchedule"), max: 60);
        // The spec is passed to AddCron exactly as Prompt returns it.
        Vm.AddCron(spec);
    }
}
