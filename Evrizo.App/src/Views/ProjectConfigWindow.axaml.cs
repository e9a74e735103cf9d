/*
 * Shows the window for a ProjectConfigViewModel and answers that view model's ConfirmOverwrite
 * interaction with a modal yes/no prompt. Each time the data context changes, any earlier handler
 * registration is dropped and a new one is attached to the current view model. The handler awaits
 * a dialog that names the clashing variable and passes the user's choice back as the interaction's
 * output.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Evrizo.App.ViewModels;
using ReactiveUI;

namespace Evrizo.App.Views;

public partial class ProjectConfigWindow : Window
{
    /// <summary>
    /// Registration of the ConfirmOverwrite handler; disposing it detaches this window from the
    /// view model.
    /// </summary>
    private IDisposable? _handler;

    public ProjectConfigWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        // Detaches on close so prompts are no longer routed to a closed window.
        Closed += (_, _) => { _handler?.Dispose(); _handler = null; };
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Dropping the old registration first keeps at most one handler attached.
        _handler?.Dispose();
        _handler = null;
        if (DataContext is not ProjectConfigViewModel vm) return;
        _handler = vm.ConfirmOverwrite.RegisterHandler(async ctx =>
        {
            ctx.SetOutput(await ConfirmOverwriteAsync(ctx.Input));
        });
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    private Task<bool> ConfirmOverwriteAsync(string name)
    {
        var tcs = new TaskCompletionSource<bool>();
        var dialog = new Window
        {
            Title = "Overwrite variable",
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
        };
        var buttons = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Children =
            {
                MakeButton("Overwrite", true),
                MakeButton("Cancel",    false),
            },
        };
        dialog.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(16),
            Spacing = 12,
            MaxWidth = 420,
            Children =
            {
                new TextBlock
                {
                    Text = $"A variable named \"{name}\" already exists. Overwrite it?",
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                },
                buttons,
            },
        };
        // A window closed without a button, such as from the title bar, resolves to false; after a
        // button click this call has no effect because the result is already set.
        dialog.Closed += (_, _) => tcs.TrySetResult(false);
        dialog.ShowDialog(this);
        // The task completes on the user's choice, independently of ShowDialog's own task, which
        // is not awaited.
        return tcs.Task;

        Button MakeButton(string text, bool result)
        {
            var b = new Button { Content = text, MinWidth = 90, Margin = new Avalonia.Thickness(4) };
            // Setting the result before Close lets the button's value win over the false that
            // Closed would set.
            b.Click += (_, _) => { tcs.TrySetResult(result); dialog.Close(); };
            return b;
        }
    }
}
