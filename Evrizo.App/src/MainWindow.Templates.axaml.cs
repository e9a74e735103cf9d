/*
 * Builds controls in code for the main window's templates. These are a node output whose context
 * menu takes its items from a bound ContextMenuItems collection, a horizontal stack panel, and a
 * small purple badge. Bindings are by name through reflection, so they resolve against whatever
 * data context each built control receives.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Nodify;

namespace Evrizo.App;

public partial class MainWindow : Window
{
    private static Control BuildConnectorOutput(MainWindow owner)
    {
        var menu = new ContextMenu();
        menu.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("ContextMenuItems"));
        // The `as` cast yields null if the resource is missing or is not a ControlTheme, which
        // leaves the default item theme.
        menu.ItemContainerTheme = owner.FindResource("ContextMenuItemTheme") as ControlTheme;
        // Opening goes to the owner window's handler, so this is the only builder that needs a
        // window instance.
        menu.Opening += owner.OnConnectorContextMenuOpening;

        return new NodeOutput { ContextMenu = menu };
    }

    private static Control BuildHorizontalStack()
        => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2
        };

    private static Control BuildScopeBadge()
    {
        var label = new TextBlock
        {
            FontSize = 9,
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF)
        };
        label.Bind(TextBlock.TextProperty, new ReflectionBinding("Display"));

        var badge = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF6A1B9A),
            CornerRadius = new Avalonia.CornerRadius(3),
            Padding = new Avalonia.Thickness(3, 1, 3, 1),
            Child = label
        };
        // The tooltip shows ScopeId while the badge text shows Display.
        badge.Bind(ToolTip.TipProperty, new ReflectionBinding("ScopeId"));

        return badge;
    }
}
