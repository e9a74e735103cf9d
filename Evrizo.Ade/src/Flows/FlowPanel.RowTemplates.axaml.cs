/*
 * Builds in code the row templates that a flow panel's item lists use to show diagnostics,
 * key/value pairs, port values and log entries. Each template ignores the item and name-scope
 * arguments and builds a fresh control tree, whose reflection bindings resolve against the item's
 * data context at runtime. The diagnostic and log rows are buttons that send their item's NodeId
 * to SelectNodeByIdCommand, which is found on the DataContext of the nearest ancestor UserControl.
 * Shared helpers give rows the same muted or mono text styling.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace Evrizo.Ade.Flows;

public sealed partial class FlowPanel : UserControl
{
    internal static readonly FuncDataTemplate<object> DiagnosticTemplate =
        new((_, _) => BuildDiagnosticButton());

    internal static readonly FuncDataTemplate<object> KeyValueTemplate =
        new((_, _) => BuildKeyValueRow());

    internal static readonly FuncDataTemplate<object> PortValueTemplate =
        new((_, _) => BuildPortValue());

    internal static readonly FuncDataTemplate<object> LogEntryTemplate =
        new((_, _) => BuildLogEntryButton());

    /// <summary>
    /// The path starts at DataContext, so the command is read from the ancestor control's view
    /// model rather than from the row item. Each call returns a new binding, one per button built.
    /// </summary>
    private static ReflectionBinding SelectNodeCommandBinding() =>
        new("DataContext.SelectNodeByIdCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        };

    /// <summary>
    /// The font is bound through GetResourceObservable rather than set once, so the text picks up
    /// the MonoFont resource after it is attached to the tree and follows later changes to it.
    /// </summary>
    private static TextBlock CreateMutedMonoText(double fontSize, string path)
    {
        var text = new TextBlock();
        text.Classes.Add("muted");
        text.Bind(TextBlock.FontFamilyProperty, text.GetResourceObservable("MonoFont"));
        text.FontSize = fontSize;
        text.Bind(TextBlock.TextProperty, new ReflectionBinding(path));
        return text;
    }

    /// <summary>
    /// The value is a SelectableTextBlock, so it can be selected and copied, unlike the key label.
    /// </summary>
    private static SelectableTextBlock CreateMonoValue()
    {
        var value = new SelectableTextBlock();
        value.Classes.Add("mono");
        value.FontSize = 11;
        value.Bind(TextBlock.TextProperty, new ReflectionBinding("Value"));
        return value;
    }

    private static Control BuildDiagnosticButton()
    {
        var button = new Button
        {
            Padding = new Thickness(4, 3, 4, 3)
        };
        button.Classes.Add("rail");
        button.Bind(Button.CommandProperty, SelectNodeCommandBinding());
        button.Bind(Button.CommandParameterProperty, new ReflectionBinding("NodeId"));

        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12
        };

        // The severity and message are Runs in one wrapping TextBlock, so a long message flows
        // under the bold severity like a single paragraph.
        var severity = new Run { FontWeight = FontWeight.SemiBold };
        severity.Bind(Run.TextProperty, new ReflectionBinding("Severity"));
        text.Inlines!.Add(severity);
        text.Inlines.Add(" ");
        text.Inlines.Add(new Run { Text = " " });
        text.Inlines.Add(" ");

        var message = new Run();
        message.Bind(Run.TextProperty, new ReflectionBinding("Message"));
        text.Inlines.Add(message);

        button.Content = text;
        return button;
    }

    private static Control BuildKeyValueRow()
    {
        // With Auto,*, the key column takes its label's width and the value gets the rest. For
        // example, in a 300-wide row with a 60-wide key, the value gets 232 after the 8 spacing.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 2, 0, 2)
        };

        grid.Children.Add(CreateMutedMonoText(11, "Key"));

        var value = CreateMonoValue();
        Grid.SetColumn(value, 1);
        grid.Children.Add(value);

        return grid;
    }

    /// <summary>
    /// Puts the port label above its value, which sits in an inset border.
    /// </summary>
    private static Control BuildPortValue()
    {
        var panel = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(0, 2, 0, 2)
        };

        panel.Children.Add(CreateMutedMonoText(11, "Port"));

        var border = new Border();
        border.Classes.Add("inset");
        border.Child = CreateMonoValue();
        panel.Children.Add(border);

        return panel;
    }

    private static Control BuildLogEntryButton()
    {
        var button = new Button
        {
            Padding = new Thickness(6, 4, 6, 4)
        };
        button.Classes.Add("rail");
        button.Bind(Button.CommandProperty, SelectNodeCommandBinding());
        button.Bind(Button.CommandParameterProperty, new ReflectionBinding("NodeId"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 6
        };

        var level = CreateMutedMonoText(11, "Level");
        // Top alignment keeps the level beside the first line when the message wraps onto several
        // lines.
        level.VerticalAlignment = VerticalAlignment.Top;
        grid.Children.Add(level);

        var details = new StackPanel { Spacing = 1 };
        Grid.SetColumn(details, 1);

        var nodeId = CreateMutedMonoText(10, "NodeId");
        // IsNotNull hides the node-id line for entries whose NodeId is null, so no empty gap
        // appears above the message.
        nodeId.Bind(Visual.IsVisibleProperty, new ReflectionBinding("NodeId")
        {
            Converter = ObjectConverters.IsNotNull
        });
        details.Children.Add(nodeId);

        var message = new TextBlock();
        message.Bind(TextBlock.TextProperty, new ReflectionBinding("Message"));
        message.FontSize = 12;
        message.TextWrapping = TextWrapping.Wrap;
        details.Children.Add(message);

        grid.Children.Add(details);
        button.Content = grid;
        return button;
    }
}
