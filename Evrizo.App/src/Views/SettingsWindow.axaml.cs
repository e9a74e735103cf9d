/*
 * Code-behind for the settings window that answers the secrets view model's overwrite interaction
 * with a modal Overwrite/Cancel dialog. Each time the data context changes, the earlier handler
 * registration is disposed, and a new one is registered if the context is a SettingsViewModel.
 * Closing the window also drops the registration. The dialog is built in code, and its task
 * completes with the clicked button's result, or false if it is closed any other way.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Evrizo.App.ViewModels;
using ReactiveUI;

namespace Evrizo.App.Views;

public partial class SettingsWindow : Avalonia.Controls.Window
{
    private IDisposable? _handler;

    public SettingsWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Closed += (_, _) => { _handler?.Dispose(); _handler = null; };
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Disposing first keeps at most one registration, so a replaced view model stops routing
        // prompts to this window.
        _handler?.Dispose();
        _handler = null;
        if (DataContext is not SettingsViewModel vm)
        {
            return;
        }

        _handler = vm.Secrets.ConfirmOverwrite.RegisterHandler(async ctx =>
        {
            ctx.SetOutput(await ConfirmOverwriteAsync(ctx.Input));
        });
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    private Task<bool> ConfirmOverwriteAsync(string name)
    {
        var tcs = new TaskCompletionSource<bool>();
        var dialog = new Avalonia.Controls.Window
        {
            Title = "Overwrite secret",
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
        };

        Button MakeButton(string text, bool result)
        {
            var button = new Button
            {
                Content = text,
                MinWidth = 90,
                Margin = new Avalonia.Thickness(4),
            };
            // The click sets the answer before Close raises Closed, so the later
            // TrySetResult(false) in that handler has no effect.
            button.Click += (_, _) => { tcs.TrySetResult(result); dialog.Close(); };
            return button;
        }

        var overwriteButton = MakeButton("Overwrite", true);
        var cancelButton = MakeButton("Cancel", false);

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { overwriteButton, cancelButton },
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
                    Text = $"A secret named \"{name}\" already exists. Overwrite it?",
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                },
                buttonRow,
            },
        };
        dialog.Closed += (_, _) => tcs.TrySetResult(false);

        // ShowDialog's own task is not awaited; callers wait on tcs.Task, which completes when a
        // button is clicked or the dialog closes.
        dialog.ShowDialog(this);
        return tcs.Task;
    }
}
