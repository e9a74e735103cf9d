/*
 * Builds Avalonia control themes for Nodify input and output connectors, each layered on the theme
 * the panel's resources already hold for that type. Both wrappers share one builder, so inputs and
 * outputs get identical bindings and styling.
 */
using System;
using System.Reactive.Linq;
using Autofac;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Immutable;
using Evrizo.Shared;
using Evrizo.Nodes;
using Avalonia.Styling;
using Avalonia.Media;
using Nodify;
using Serilog;

namespace Evrizo.Ade.Flows;

public sealed partial class FlowPanel : UserControl
{
    private ControlTheme CreateNodeInputTheme()
    {
        return CreateConnectorTheme(typeof(NodeInput), NodeInput.HeaderProperty);
    }

    private ControlTheme CreateNodeOutputTheme()
    {
        return CreateConnectorTheme(typeof(NodeOutput), NodeOutput.HeaderProperty);
    }

    private ControlTheme CreateConnectorTheme(Type targetType, AvaloniaProperty headerProperty)
    {
        // If no ControlTheme is found, the as cast leaves BasedOn null and only the setters below
        // apply.
        var controlTheme = new ControlTheme(targetType)
        {
            BasedOn = this.FindResource(targetType) as ControlTheme
        };

        // These paths resolve by reflection against each connector's DataContext at runtime, so a
        // misspelled or missing property is not caught at compile time.
        controlTheme.Setters.Add(new Setter(headerProperty, new ReflectionBinding("Title")));
        controlTheme.Setters.Add(new Setter(Connector.IsConnectedProperty, new ReflectionBinding("IsConnected")));
        // OneWayToSource makes the connector write its anchor into the DataContext's Anchor, never
        // reading that value back.
        controlTheme.Setters.Add(new Setter(Connector.AnchorProperty, new ReflectionBinding("Anchor")
        {
            Mode = BindingMode.OneWayToSource
        }));
        controlTheme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF10141Du)));
        controlTheme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFAAB2C4u)));
        // A dynamic resource lets the border follow later changes to that resource instead of
        // capturing it once.
        controlTheme.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("EvrizoAccentBrush")));
        controlTheme.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 3, 6, 3)));

        return controlTheme;
    }
}
