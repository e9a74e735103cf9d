/*
 * Builds in code the Avalonia and Nodify visuals for a flow node graph: a data template that turns
 * each connection view model into a styled circuit wire with a remove menu, a control theme for
 * node containers, and a template for parameter fields. Each wire binds its ends to the source and
 * target anchors. It colours itself by whether the node at either end is selected. The service
 * provider passed in is used to resolve localized text and static resources when the controls are
 * built.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Nodify;
using Nodify.Compatibility;

namespace Evrizo.Ade.Flows;

/// <summary>The Flow node-graph detail surface.</summary>
public sealed partial class FlowPanel : UserControl
{
    /// <summary>
    /// A new connection control is built for each FlowConnectionViewModel shown, and the captured
    /// service provider is reused for every one.
    /// </summary>
    private static IDataTemplate CreateConnectionTemplate(IServiceProvider serviceProvider) =>
        new FuncDataTemplate<FlowConnectionViewModel>((_, _) => CreateConnection(serviceProvider));

    private static Control CreateConnection(IServiceProvider serviceProvider)
    {
        var connection = new CircuitConnection();
        connection.Bind(BaseConnection.SourceProperty, new ReflectionBinding("Source.Anchor"));
        connection.Bind(BaseConnection.TargetProperty, new ReflectionBinding("Target.Anchor"));
        // The incoming class is set while the node at the wire's target end is selected, and
        // outgoing is set while the node at its source end is selected.
        connection.BindClass("incoming", new ReflectionBinding("Target.Owner.IsSelected"), null);
        connection.BindClass("outgoing", new ReflectionBinding("Source.Owner.IsSelected"), null);
        connection.StrokeThickness = 2D;

        connection.Styles.Add(new Style(x => x.OfType<CircuitConnection>())
        {
            Setters =
            {
                new Setter(WpfShape.StrokeProperty, new DynamicResourceExtension("EvrizoAccentBrush")),
                new Setter(WpfShape.FillProperty, new DynamicResourceExtension("EvrizoAccentBrush")),
            },
        });
        // The Not(outgoing) clause settles the case where both end nodes are selected. Such a wire
        // has both classes, matches only the outgoing style, and so takes the outgoing brush.
        connection.Styles.Add(new Style(x => x.OfType<CircuitConnection>().Class("incoming").Not(y => y.Class("outgoing")))
        {
            Setters =
            {
                new Setter(WpfShape.StrokeProperty, new DynamicResourceExtension("EvrizoIncomingConnectionBrush")),
                new Setter(WpfShape.FillProperty, new DynamicResourceExtension("EvrizoIncomingConnectionBrush")),
            },
        });
        connection.Styles.Add(new Style(x => x.OfType<CircuitConnection>().Class("outgoing"))
        {
            Setters =
            {
                new Setter(WpfShape.StrokeProperty, new DynamicResourceExtension("EvrizoOutgoingConnectionBrush")),
                new Setter(WpfShape.FillProperty, new DynamicResourceExtension("EvrizoOutgoingConnectionBrush")),
            },
        });

        var removeItem = new MenuItem
        {
            Header = new LocExtension("Remove").ProvideValue(serviceProvider),
        };
        removeItem.Bind(MenuItem.CommandProperty, new ReflectionBinding("RemoveCommand"));
        // An empty-path binding passes the data context itself as the parameter, so RemoveCommand
        // receives the connection view model it should remove.
        removeItem.Bind(MenuItem.CommandParameterProperty, new ReflectionBinding());

        connection.ContextMenu = new ContextMenu
        {
            Items = { removeItem },
        };

        return connection;
    }

    /// <summary>
    /// BasedOn keeps the existing ItemContainer theme and only overrides these setters. Location
    /// and selection are two-way links to the node view model.
    /// </summary>
    private static ControlTheme CreateItemContainerTheme(IServiceProvider serviceProvider) =>
        new(typeof(ItemContainer))
        {
            BasedOn = (ControlTheme?)new StaticResourceExtension(typeof(ItemContainer)).ProvideValue(serviceProvider),
            Setters =
            {
                new Setter(ItemContainer.LocationProperty, new ReflectionBinding("Location")),
                new Setter(ItemContainer.IsSelectedProperty, new ReflectionBinding("IsSelected")),
                new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                new Setter(ItemContainer.SelectedBrushProperty, new DynamicResourceExtension("EvrizoAccentBrush")),
                new Setter(ItemContainer.SelectedBorderThicknessProperty, new Thickness(2D)),
                new Setter(Visual.ClipToBoundsProperty, false),
            },
        };

    /// <summary>
    /// Each parameter field view model gets its editor control from BuildInputEditor.
    /// </summary>
    private static IDataTemplate CreateParamFieldTemplate(IServiceProvider serviceProvider) =>
        new FuncDataTemplate<FlowParamFieldViewModel>((_, _) => BuildInputEditor());
}
