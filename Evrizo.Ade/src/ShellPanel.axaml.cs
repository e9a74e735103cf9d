/*
 * Sizes the side panes to the panel's width, lets the user pick a project folder, confirms session
 * deletion in a dialog, and reorders tabs by dragging. The three tunnelling pointer handlers share
 * the dragged, dropTarget, dragStart and dragging fields: a press records the candidate tab, a
 * move turns it into a drag and marks a drop target, and a release commits the move and resets
 * everything. The "dragging" class on TabScroller is set both while a scrollbar thumb is dragged
 * and while a tab is dragged.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade;

public sealed partial class ShellPanel : UserControl
{
    public ShellPanel()
    {
        InitializeComponent();

        // handledEventsToo keeps the class toggling even when another handler has already marked
        // the thumb's drag events handled.
        TabScroller.AddHandler(
            Thumb.DragStartedEvent,
            (_, _) => TabScroller.Classes.Add("dragging"),
            RoutingStrategies.Direct | RoutingStrategies.Bubble,
            handledEventsToo: true);

        TabScroller.AddHandler(
            Thumb.DragCompletedEvent,
            (_, _) => TabScroller.Classes.Remove("dragging"),
            RoutingStrategies.Direct | RoutingStrategies.Bubble,
            handledEventsToo: true);

        // Tabs are reordered by dragging one onto another; handledEventsToo because the tab's
        // button marks the pointer events it sees handled.
        TabScroller.AddHandler(PointerPressedEvent, TabPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        TabScroller.AddHandler(PointerMovedEvent, TabMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
        TabScroller.AddHandler(PointerReleasedEvent, TabReleased, RoutingStrategies.Tunnel, handledEventsToo: true);

        // Adaptive pane widths: the shell grows, the tabs keep the room. The rail
        // breathes in first, then quietly steps back toward its minimum on a narrow
        // window so the tabs always get the larger share.
        SizeChanged += delegate(object? _, SizeChangedEventArgs args)
        {
            var width = args.NewSize.Width;
            // A sixth of the width, kept between 148 and 280; a 1200-wide panel gives 200.
            RightPane.Width = Math.Clamp(width / 6.0, 148.0, 280.0);
            // The rail loses a quarter of whatever the width falls below 1060: at 900 it is 266 -
            // 40 = 226, at 1060 or wider 266, and below 804 it stays at the 202 floor.
            RailPane.Width = Math.Clamp(266.0 - (Math.Max(0.0, 1060.0 - width) / 4.0), 202.0, 266.0);
        };
    }

    private async void PickFolder(object? sender, RoutedEventArgs args)
    {
        if (DataContext is not ShellViewModel shell || TopLevel.GetTopLevel(this) is not { } topLevel)
            return;

        var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            AllowMultiple = false,
            Title = AdeText.Get("ProjectFolder"),
        });
        // Only the first folder counts, and only if it has a local path; a cancelled picker
        // returns nothing and no project is selected.
        if (folders.FirstOrDefault()?.TryGetLocalPath() is { } folder)
            shell.SelectProject(folder);
    }

    private async void DeleteSession(object? sender, RoutedEventArgs args)
    {
        // The clicked button's DataContext names the session, and a Window is required to host the
        // modal dialog.
        if (sender is not Button { DataContext: RailItem item }
            || DataContext is not ShellViewModel shell
            || TopLevel.GetTopLevel(this) is not Window window)
            return;

        // Root is read before the dialog is awaited, so the deletion goes to the project that was
        // current when the button was clicked.
        var project = shell.Root;
        var confirmed = await new DeleteSessionDialog { DataContext = item }.ShowDialog<bool>(window);
        if (confirmed)
            await shell.DeleteSessionAsync(project, item.Tab);
    }

    /// <summary>
    /// Null unless the last left press landed inside a tab header.
    /// </summary>
    private TabHeader? dragged;
    /// <summary>
    /// The header under the pointer during a drag, never the dragged tab itself.
    /// </summary>
    private TabHeader? dropTarget;
    private Point dragStart;
    private bool dragging;

    private void TabPressed(object? sender, PointerPressedEventArgs args)
    {
        if (!args.GetCurrentPoint(TabScroller).Properties.IsLeftButtonPressed)
            return;
        // Searching upward from the pressed element finds the header even when an inner button was
        // hit.
        dragged = (args.Source as Visual)?.FindAncestorOfType<TabHeader>(includeSelf: true);
        dragStart = args.GetPosition(TabScroller);
        dragging = false;
    }

    private void TabMoved(object? sender, PointerEventArgs args)
    {
        if (dragged is null)
            return;
        var point = args.GetPosition(TabScroller);
        // A few pixels of travel make a press a drag, so a click still only selects the tab.
        if (!dragging && Math.Abs(point.X - dragStart.X) < 6)
            return;
        dragging = true;
        TabScroller.Classes.Set("dragging", true);
        // Only X is compared, so the pointer may wander vertically and still pick the tab whose
        // span it is over.
        var target = TabScroller.GetVisualDescendants().OfType<TabHeader>()
            .FirstOrDefault(header => header.TranslatePoint(default, TabScroller) is { } origin
                && point.X >= origin.X && point.X < origin.X + header.Bounds.Width);
        // Clears the line on a tab the pointer has left.
        if (dropTarget is not null && dropTarget != target)
            dropTarget.DropIndicator = default;
        dropTarget = target == dragged ? null : target;
        if (dropTarget is null || DataContext is not ShellViewModel shell)
            return;
        // The line shows on the side the dragged tab will land: before a tab to its left, after one to its right.
        var before = shell.Tabs.IndexOf((TabViewModel)dropTarget.DataContext!) < shell.Tabs.IndexOf((TabViewModel)dragged.DataContext!);
        dropTarget.DropIndicator = before ? new Thickness(2, 0, 0, 0) : new Thickness(0, 0, 2, 0);
    }

    private void TabReleased(object? sender, PointerReleasedEventArgs args)
    {
        // A plain click never sets dragging, so no move happens; state and the class are reset on
        // every release.
        if (dragging && dragged?.DataContext is TabViewModel source && dropTarget?.DataContext is TabViewModel target
            && DataContext is ShellViewModel shell)
            shell.MoveTab(source, target);
        if (dropTarget is not null)
            dropTarget.DropIndicator = default;
        dragged = dropTarget = null;
        dragging = false;
        TabScroller.Classes.Set("dragging", false);
    }
}
