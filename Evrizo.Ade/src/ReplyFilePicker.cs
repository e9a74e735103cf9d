/*
 * Shows a modal list of candidate files relative to the project and completes with the chosen
 * absolute path. A list position maps straight back into matches, so both keep the same order.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade;

/// The one modal shown only when a reply's file name can name several project files.
internal static class ReplyFilePicker
{
    internal static Task<string> Choose(Window owner, string project, string[] matches)
    {
        var choices = new ListBox
        {
            ItemsSource = matches.Select(path => Path.GetRelativePath(project, path)).ToArray()
        };
        var dialog = new Window
        {
            Title = AdeText.Get("ChooseAFile"),
            Width = 560, Height = 340,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var open = new Button { Content = AdeText.Get("Choose"), IsEnabled = false };
        // Choose stays disabled until a row is selected, so the click handler never reads index
        // -1.
        choices.SelectionChanged += (_, _) => open.IsEnabled = choices.SelectedIndex >= 0;
        open.Click += (_, _) => dialog.Close(matches[choices.SelectedIndex]);
        DockPanel.SetDock(open, Dock.Bottom);
        dialog.Content = new DockPanel
        {
            Margin = new Thickness(12),
            Children = { open, choices }
        };
        // Closing the window without pressing Choose completes with null, the default result.
        return dialog.ShowDialog<string>(owner);
    }
}
