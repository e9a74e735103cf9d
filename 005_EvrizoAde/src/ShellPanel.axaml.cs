using System;
using System.Linq;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade;

public sealed partial class ShellPanel : UserControl
{
    public ShellPanel()
    {
        InitializeComponent();

        // The "dragging" class keeps the tab scrollbar visible while its thumb is dragged, even
        // after the pointer leaves the strip; handledEventsToo is needed because the thumb marks
        // its drag events handled.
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

        // Adaptive pane widths: the shell grows, the tabs keep the room. The rail
        // breathes in first, then quietly steps back toward its minimum on a narrow
        // window so the tabs always get the larger share.
        SizeChanged += delegate(object? _, SizeChangedEventArgs args)
        {
            var width = args.NewSize.Width;
            // A sixth of the shell width, held between 148 and 280; a 1200 px shell gives 200.
            RightPane.Width = Math.Clamp(width / 6.0, 148.0, 280.0);
            // Width 1060 or more keeps the rail at 266; each 4 px below that takes 1 px off, so
            // 900 gives 226 and anything under 804 floors at 202.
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
        if (folders.FirstOrDefault()?.TryGetLocalPath() is { } folder)
            shell.SelectProject(folder);
    }

    private async void DeleteSession(object? sender, RoutedEventArgs args)
    {
        if (sender is not Button { DataContext: RailItem item }
            || DataContext is not ShellViewModel shell
            || TopLevel.GetTopLevel(this) is not Window window)
            return;

        // The project is captured before the dialog awaits, so archiving targets the project the
        // user confirmed against, even if another folder is picked meanwhile.
        var project = shell.Root;
        var confirmed = await new DeleteSessionDialog { DataContext = item }.ShowDialog<bool>(window);
        if (confirmed)
            await shell.DeleteSessionAsync(project, item.Tab);
    }
}
