/*
 * Builds the visual tree for one flow node in code: a glow border laid behind a Nodify Node whose
 * header holds a breakpoint gutter, a title and an elapsed-time badge. Each dynamic value comes
 * from a ReflectionBinding by property name, so it resolves at runtime against whatever
 * DataContext the returned root inherits, and a renamed property breaks that binding without a
 * compile error.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Evrizo.Nodes;
using Nodify;

namespace Evrizo.Ade.Flows;

public sealed partial class FlowPanel : UserControl
{
    private static Control BuildNodeView()
    {
        // A Panel stacks its children in the same area, so the glow, added first, is drawn behind
        // the node.
        var root = new Panel();

        // The margin of -5 lets the glow stick out 5 px past the node on every side, and turning
        // off hit-testing sends pointer input through to the node.
        var glow = new Border
        {
            Margin = new Thickness(-5),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(3),
            IsHitTestVisible = false
        };
        glow.Classes.Add("nodeGlow");
        // Only the classes are toggled here, so the glow's visible colours must come from styles
        // that match nodeGlow with running or paused.
        glow.BindClass("running", new ReflectionBinding("IsRunning"), null);
        glow.BindClass("paused", new ReflectionBinding("IsPaused"), null);
        root.Children.Add(glow);

        var node = new Node
        {
            MinWidth = 148,
            Background = new ImmutableSolidColorBrush(0xFF10141D),
            ContentBrush = new ImmutableSolidColorBrush(0xFF10141D),
            HeaderBrush = new ImmutableSolidColorBrush(0xFF171C29),
            Foreground = new ImmutableSolidColorBrush(0xFFD4DAE8)
        };
        node.Bind(Node.InputProperty, new ReflectionBinding("Input"));
        node.Bind(Node.OutputProperty, new ReflectionBinding("Output"));
        // The border, opacity and tooltip follow bound status properties, so the node's look
        // tracks its state.
        node.Bind(BorderBrushProperty, new ReflectionBinding("StatusBrush"));
        node.Bind(BorderThicknessProperty, new ReflectionBinding("StatusBorderThickness"));
        node.Bind(OpacityProperty, new ReflectionBinding("NodeOpacity"));
        node.Bind(ToolTip.TipProperty, new ReflectionBinding("StatusTip"));
        root.Children.Add(node);

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };
        node.Header = header;

        // The background is fully transparent but not null, which keeps the whole 15 px strip
        // hit-testable rather than just the dot.
        var gutter = new Border
        {
            Tag = "BreakpointGutter",
            Width = 15,
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            VerticalAlignment = VerticalAlignment.Stretch
        };
        Grid.SetColumn(gutter, 0);
        // With no service provider, the result may be a binding, which is bound, or a plain value,
        // which is set directly.
        var breakpointTip = new LocExtension("FlowBreakpoint").ProvideValue(null!);
        if (breakpointTip is BindingBase breakpointTipBinding)
            gutter.Bind(ToolTip.TipProperty, breakpointTipBinding);
        else
            ToolTip.SetTip(gutter, breakpointTip);
        header.Children.Add(gutter);

        var breakpointDot = new Ellipse
        {
            Width = 9,
            Height = 9,
            Fill = new ImmutableSolidColorBrush(0xFFE51400),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // The dot is hidden unless HasBreakpoint is true, while the gutter keeps its width, so the
        // title never shifts.
        breakpointDot.Bind(IsVisibleProperty, new ReflectionBinding("HasBreakpoint"));
        gutter.Child = breakpointDot;

        var titleRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The star column gives the title row whatever width is left after the Auto gutter column.
        Grid.SetColumn(titleRow, 1);
        header.Children.Add(titleRow);

        var title = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.Bind(TextBlock.TextProperty, new ReflectionBinding("Title"));
        titleRow.Children.Add(title);

        var elapsedBadge = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF2D2610),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(4, 1, 4, 1)
        };
        // The badge and its text are both bound, so the badge only shows when HasElapsed is true.
        elapsedBadge.Bind(IsVisibleProperty, new ReflectionBinding("HasElapsed"));
        titleRow.Children.Add(elapsedBadge);

        var elapsedText = new TextBlock
        {
            FontSize = 10,
            Foreground = new ImmutableSolidColorBrush(0xFFFFD54F)
        };
        elapsedText.Bind(TextBlock.TextProperty, new ReflectionBinding("ElapsedText"));
        elapsedBadge.Child = elapsedText;

        // Callers receive the outer Panel, not the Node itself.
        return root;
    }
}
