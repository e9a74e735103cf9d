/*
 * Connects a flow tab's view to its FlowTabViewModel. It subscribes when the control is loaded, or
 * when the DataContext changes while loaded, and unsubscribes on unload. Text moves both ways
 * between the code editor and SourceText, and a flag stops the view model's own updates from
 * echoing back as edits. TextMate highlighting is installed lazily in code mode. Canvas pointer
 * and key handlers toggle breakpoints, open quick-add at the clicked canvas position and delete
 * selected nodes, while the quick-add search box handles Escape, Enter and wrapping arrow-key
 * selection.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using AvaloniaEdit.TextMate;
using Nodify;
using TextMateSharp.Grammars;
using Point = Avalonia.Point;

namespace Evrizo.Ade.Flows;

/// <summary>
/// Live canvas hosted inside a flow tab. Renders the flow as an editable Nodify
/// node graph and hosts the quick-add overlay.
///
/// YamlEditor is the editable text source with TextMate syntax highlighting
/// (JSON or YAML, picked from the content). Text edits push to SourceText;
/// external changes to SourceText push back into the editor.
/// </summary>
public sealed partial class FlowPanel : UserControl
{
    /// <summary>
    /// The single TextMateSharp registry instance shared by every editor,
    /// so each grammar is only loaded once.
    /// </summary>
    private static readonly RegistryOptions Grammars = new(ThemeName.DarkPlus);

    /// <summary>
    /// View model currently subscribed to; only Bind changes it, so every subscription added there
    /// is removed before it is replaced.
    /// </summary>
    private FlowTabViewModel? vm;
    private AvaloniaEdit.TextMate.TextMate.Installation? highlighting;
    /// <summary>
    /// Extension (".json" or ".yaml") whose grammar is installed; DisposeHighlighting clears it
    /// together with highlighting.
    /// </summary>
    private string? activeGrammar;
    /// <summary>
    /// True only while SyncEditorFromViewModel writes into the editor, so OnYamlTextChanged ignores
    /// that programmatic change.
    /// </summary>
    private bool syncingEditor;

    public FlowPanel()
    {
        InitializeComponent();
        // handledEventsToo is true so breakpoint toggling and quick-add still run when Nodify has
        // already marked the press handled.
        CanvasEditor.AddHandler(
            InputElement.PointerPressedEvent,
            OnCanvasPointerPressed,
            Avalonia.Interactivity.RoutingStrategies.Bubble,
            handledEventsToo: true);
        // Tunnel routing lets Delete and Backspace reach this handler before the canvas's child
        // elements see them.
        CanvasEditor.AddHandler(
            InputElement.KeyDownEvent,
            OnCanvasKeyDown,
            Avalonia.Interactivity.RoutingStrategies.Tunnel,
            handledEventsToo: false);
        QuickAddSearch.AddHandler(
            InputElement.KeyDownEvent,
            OnQuickAddKeyDown,
            Avalonia.Interactivity.RoutingStrategies.Bubble,
            handledEventsToo: false);

        YamlEditor.TextChanged += OnYamlTextChanged;

        // Binding waits for Loaded, and DataContextChanged rebinds only while loaded, so a
        // DataContext set before loading is picked up here.
        Loaded += (_, _) => Bind(DataContext as FlowTabViewModel);
        Unloaded += (_, _) =>
        {
            Bind(null);
            // With activeGrammar cleared, the next code-mode sync after reloading installs
            // highlighting again.
            DisposeHighlighting();
        };
        DataContextChanged += (_, _) =>
        {
            if (IsLoaded)
            {
                Bind(DataContext as FlowTabViewModel);
            }
        };
    }

    private void Bind(FlowTabViewModel? next)
    {
        // Rebinding the same instance returns early, so handlers are never attached twice.
        if (ReferenceEquals(vm, next))
        {
            return;
        }

        if (vm is not null)
        {
            vm.PropertyChanged -= OnViewModelPropertyChanged;
            vm.QuickAdd.PropertyChanged -= OnQuickAddPropertyChanged;
        }

        vm = next;

        if (vm is not null)
        {
            vm.PropertyChanged += OnViewModelPropertyChanged;
            vm.QuickAdd.PropertyChanged += OnQuickAddPropertyChanged;
            // Initial push so the editor shows the current text and grammar right after binding.
            SyncEditorFromViewModel();
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(FlowTabViewModel.SourceText)
            or nameof(FlowTabViewModel.IsCodeMode))
        {
            SyncEditorFromViewModel();
        }
    }

    private void OnQuickAddPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the change to open moves focus, posted to the UI dispatcher at Input priority
        // instead of being set during the notification.
        if (e.PropertyName == nameof(FlowQuickAddViewModel.IsOpen) && vm?.QuickAdd.IsOpen == true)
        {
            Dispatcher.UIThread.Post(
                () => QuickAddSearch.Focus(),
                DispatcherPriority.Input);
        }
    }

    /// <summary>
    /// Pushes the ViewModel's YAML into the editor (external change).
    /// Guarded so it doesn't bounce back as an edit.
    /// </summary>
    private void SyncEditorFromViewModel()
    {
        if (vm is null)
        {
            return;
        }

        // Skipping equal text means text that just came from OnYamlTextChanged is not written back
        // into the editor.
        if (YamlEditor.Text != vm.SourceText)
        {
            syncingEditor = true;
            try
            {
                YamlEditor.Text = vm.SourceText;
            }
            finally
            {
                syncingEditor = false;
            }
        }

        // Highlighting is checked only in code mode; leaving code mode keeps whatever is
        // installed.
        if (vm.IsCodeMode)
        {
            EnsureHighlighting(vm.SourceText);
        }
    }

    private void OnYamlTextChanged(object? sender, EventArgs e)
    {
        if (syncingEditor || vm is null)
        {
            return;
        }

        // If this setter raises a SourceText change, SyncEditorFromViewModel finds equal text and
        // only rechecks the grammar.
        vm.SourceText = YamlEditor.Text;
    }

    private void EnsureHighlighting(string text)
    {
        // Example: "  {\"a\":1}" gives ".json"; "steps:" or an empty string gives ".yaml".
        static string ExtensionFor(string content) =>
            content.TrimStart().StartsWith('{') ? ".json" : ".yaml";

        string extension = ExtensionFor(text);
        // The grammar is swapped when the first non-blank character changes to or from '{', such
        // as after pasting JSON over YAML.
        if (activeGrammar == extension && highlighting is not null)
        {
            return;
        }

        // Disposed before lookup; if no grammar is found, activeGrammar stays null so the next
        // call retries.
        DisposeHighlighting();

        var language = Grammars.GetLanguageByExtension(extension);
        if (language is null)
        {
            return; // no grammar registered → stays plain text (still editable)
        }

        highlighting = YamlEditor.InstallTextMate(Grammars);
        highlighting.SetGrammar(Grammars.GetScopeByLanguageId(language.Id));
        activeGrammar = extension;
    }

    private void DisposeHighlighting()
    {
        highlighting?.Dispose();
        highlighting = null;
        activeGrammar = null;
    }

    private void OnCanvasPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (vm is null || e.Source is not Visual source)
        {
            return;
        }

        var point = e.GetCurrentPoint(CanvasEditor);

        if (point.Properties.IsLeftButtonPressed)
        {
            // A left click on an element tagged "BreakpointGutter" toggles
            // the breakpoint of the node it belongs to.
            if (source.GetSelfAndVisualAncestors()
                    .OfType<Border>()
                    .FirstOrDefault(b => Equals(b.Tag, "BreakpointGutter"))?.DataContext
                is FlowNodeViewModel target)
            {
                // Subscribe is what runs the command's observable; Execute alone does not.
                target.ToggleBreakpointCommand.Execute().Subscribe();
                e.Handled = true;
            }

            // Other left clicks return unhandled and stay with Nodify.
            return;
        }

        if (!point.Properties.IsRightButtonPressed)
        {
            return;
        }

        // Right-click on the canvas background opens QuickAdd; right-clicks
        // on a node, connection or connector are left to Nodify.
        if (source.GetSelfAndVisualAncestors()
            .Any(static v => v is Node or BaseConnection or Connector))
        {
            return;
        }

        // Canvas point = viewport + position / zoom. Example: viewport (100, 50), zoom 2, press at
        // (40, 20) gives (120, 60). The 0.1 floor keeps zero or negative zoom from dividing by
        // zero.
        double zoom = Math.Max(0.1, vm.Canvas.ViewportZoom);
        var viewport = vm.Canvas.ViewportLocation;
        var canvasPoint = new Point(
            viewport.X + (point.Position.X / zoom),
            viewport.Y + (point.Position.Y / zoom));

        vm.QuickAdd.Open(canvasPoint);
        e.Handled = true;
    }

    private void OnCanvasKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys from a TextBox are skipped so Backspace while typing doesn't delete nodes.
        if (vm is null || e.Source is TextBox)
        {
            return;
        }

        if (e.Key is Key.Delete or Key.Back
            && vm.Canvas.SelectedNodes.Count > 0)
        {
            vm.Canvas.DeleteSelectedCommand.Execute().Subscribe();
            e.Handled = true;
        }
    }

    private void OnQuickAddKeyDown(object? sender, KeyEventArgs e)
    {
        if (vm is null)
        {
            return;
        }

        if (e.Key == Key.Escape)
        {
            vm.QuickAdd.Close();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            vm.QuickAdd.ConfirmSelected();
            e.Handled = true;
        }
        else if (e.Key is Key.Up or Key.Down && vm.QuickAdd.Items.Count > 0)
        {
            // -1 when nothing is selected, or when the selection is not in Items.
            int index = vm.QuickAdd.SelectedItem is { } selected
                ? vm.QuickAdd.Items.IndexOf(selected)
                : -1;
            // With 3 items, Down goes -1→0 and 2→0; Up goes -1 or 0→2 and 1→0.
            int next = e.Key == Key.Down
                ? (index + 1) % vm.QuickAdd.Items.Count
                : index <= 0 ? vm.QuickAdd.Items.Count - 1 : index - 1;
            vm.QuickAdd.SelectedItem = vm.QuickAdd.Items[next];
            e.Handled = true;
        }
    }

    /// <summary>
    /// Backdrop click → close the quick-add popup.
    /// </summary>
    private void OnQuickAddBackdropPressed(object? sender, PointerPressedEventArgs e)
    {
        // Marked handled so the press does not also reach the canvas underneath.
        vm?.QuickAdd.Close();
        e.Handled = true;
    }

    /// <summary>
    /// Backdrop click → close the automation popover.
    /// </summary>
    private void OnAutomationBackdropPressed(object? sender, PointerPressedEventArgs e)
    {
        if (vm is not null)
        {
            vm.Automation.IsOpen = false;
        }

        e.Handled = true;
    }

    private void OnQuickAddItemDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Confirms the current SelectedItem rather than reading the tapped element's data.
        if (vm?.QuickAdd.SelectedItem is { } descriptor)
        {
            vm.QuickAdd.Select(descriptor);
        }
    }
}
