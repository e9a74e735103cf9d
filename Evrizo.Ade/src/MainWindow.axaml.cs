/*
 * Keeps at most one text selection alive in the window. A left-button press or a focus change
 * finds the nearest selectable-text ancestor of its source, and when that owner differs from the
 * previous one, the old owner's selection is cleared.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;

using AvaloniaEdit;

namespace Evrizo.Ade;

internal sealed partial class MainWindow : Window
{
    private Visual? selectionOwner;

    public MainWindow()
    {
        this.InitializeComponent();
        // Tunnel routing with handled events included means presses still register when a child
        // control handles them.
        this.AddHandler(
            InputElement.PointerPressedEvent,
            this.OnSelectionPress,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        this.AddHandler(
            InputElement.GotFocusEvent,
            (_, args) => this.ChangeSelectionOwner(args.Source as Visual),
            RoutingStrategies.Bubble,
            handledEventsToo: true);
    }

    private void OnSelectionPress(object? sender, PointerPressedEventArgs args)
    {
        if (args.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            this.ChangeSelectionOwner(args.Source as Visual);
        }
    }

    private void ChangeSelectionOwner(Visual? target)
    {
        // Walks up the visual tree. A press outside any text control ends at null, which clears
        // the previous selection.
        while (target is { } && target is not SessionMarkdown and not TextBox and not SelectableTextBlock and not TextEditor)
        {
            target = target.GetVisualParent();
        }
        // Pressing or focusing inside the current owner keeps its selection intact.
        if (ReferenceEquals(target, this.selectionOwner))
        {
            return;
        }
        switch (this.selectionOwner)
        {
            case SessionMarkdown markdown:
                markdown.ClearSelection();
                break;
            case TextBox text:
                text.ClearSelection();
                break;
            case SelectableTextBlock text:
                text.ClearSelection();
                break;
            case TextEditor text:
                text.TextArea.ClearSelection();
                break;
        }
        this.selectionOwner = target;
    }
}
