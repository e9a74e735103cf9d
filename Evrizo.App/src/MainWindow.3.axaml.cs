/*
 * Code-behind for the main window: double-tapping a palette item adds a node, a splash panel may
 * show on load, closing is guarded against unsaved changes, and TextMate highlighting is attached
 * to the "TsEditor" editor. OnClosing cancels the first close, asks the user, then either saves or
 * stops runtime processes before calling Close again; _closeConfirmed lets that second close
 * through. TextMate hooking is retried on size and DataContext changes and done once per view
 * model, whose InitTextMate and ThemeSwitch events then install highlighting and recolor the
 * editor chrome.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Styling;
using Nodify;
using Evrizo.App.ViewModels;
using Evrizo.App.Views;
using Evrizo.Core.Workflows;
using Evrizo.Infrastructure;
using Serilog;
using AvaloniaEdit;
using AvaloniaEdit.TextMate;

namespace Evrizo.App;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Adds the palette's selected item as a node; without a MainWindowViewModel the double-tap
        // does nothing.
        PaletteTree.DoubleTapped += (_, _) => (DataContext as MainWindowViewModel)?.Editor.AddNodeCommand.Execute(PaletteTree.SelectedItem);

        Loaded += async (_, _) =>
        {
            if (DataContext is MainWindowViewModel { ShowSplashOnStartup: true } vm)
                await vm.SplashPanel.ShowIfDueAsync();
        };
    }

    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);

        // Intercept the close to check for unsaved changes.
        if (_closeConfirmed || DataContext is not MainWindowViewModel vm || vm.IsDirty == false)
            return;

        // The close must be cancelled before the first await, because the async void handler
        // returns to the caller at that point and the event args are read then.
        e.Cancel = true;

        var save = await ConfirmationDialog.ShowAsync(
            this, "Unsaved Changes", "Save before closing?");

        // A false answer leaves the close cancelled, so the window stays open.
        if (save == false || save is { } switchToSave && switchToSave == false)
            return;

        if (save is { } saveNow && saveNow)
        {
            try
            {
                await vm.SaveCommand.Execute();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Save before closing failed");
                // If saving throws, the window stays open with the document still unsaved.
                return;
            }
            _closeConfirmed = true;
            Close();
            return;
        }

        // save == null: Discard — just close without changing the document.
        StopProcessesAndClose();
    }

    private void StopProcessesAndClose()
    {
        MainWindowViewModelHelpers.StopRuntimeProcesses(
            DataContext as MainWindowViewModel);
        _closeConfirmed = true;
        Close();
    }

    // Hook TextMate after AvaloniaEdit is created and its DataContext is set.
    protected override void OnSizeChanged(Avalonia.Controls.SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        TryHookEditorTextMate();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        TryHookEditorTextMate();
    }

    private void TryHookEditorTextMate()
    {
        if (DataContext is not MainWindowViewModel vm) return;
        // Skipping an already-hooked view model keeps repeated size changes from subscribing the
        // handlers again.
        if (ReferenceEquals(vm, _hookedViewModel)) return;

        var found = this.FindControl<TextEditor>("TsEditor");
        if (found is null) return;
        if (_tsEditor is null) _tsEditor = found;

        _hookedViewModel = vm;

        // Shared by both handlers: it stays null until InitTextMate fires, so an earlier
        // ThemeSwitch only recolors the chrome.
        var textMate = default(TextMate.Installation);
        vm.InitTextMate += id => textMate = _tsEditor.InstallTextMate(id);
        vm.ThemeSwitch += theme =>
        {
            textMate?.SetTheme(theme);
            ApplyThemeBackground(theme);
        };
    }

    private void ApplyThemeBackground(EvrizoCodeTheme theme)
    {
        // Walk up to the drag-handle chrome Grid and its Rectangle sibling.
        var chrome = _tsEditor?.Parent?.Parent as Grid;
        if (chrome is null) return;
        chrome.Background =
            new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.FromUInt32(theme.HeaderBg));
        var bar = chrome.Children.OfType<Rectangle>().FirstOrDefault();
        if (bar is not null)
            bar.Fill = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(
                Avalonia.Media.Color.FromUInt32(theme.HeaderBg));
    }

    private TextEditor? _tsEditor;

    private MainWindowViewModel? _hookedViewModel;

    /// <summary>
    /// Set just before a programmatic Close so the resulting OnClosing call returns without asking
    /// again.
    /// </summary>
    private bool _closeConfirmed;
}
