/*
 * Builds code-defined control themes for the editor's input and output connectors, each layered on
 * the theme already registered for that connector type so only the listed setters change. Both
 * bind the header and connection state by property name from the data context, write the anchor
 * back into it, and set shared colours and padding.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Nodify;

namespace Evrizo.App;

public partial class MainWindow : Window
{
    private ControlTheme CreateNodeInputTheme()
    {
        // If the type-keyed lookup yields no ControlTheme, the cast leaves BasedOn null and this
        // theme stands alone.
        var theme = new ControlTheme(typeof(NodeInput))
        {
            BasedOn = this.FindResource(typeof(NodeInput)) as ControlTheme
        };

        theme.Add(new Setter(NodeInput.HeaderProperty, new ReflectionBinding("Title")));
        theme.Add(new Setter(Connector.IsConnectedProperty, new ReflectionBinding("IsConnected")));
        // OneWayToSource lets the connector report its computed anchor point into the data
        // context's Anchor; the data never moves the connector.
        theme.Add(new Setter(Connector.AnchorProperty,
            new ReflectionBinding("Anchor") { Mode = BindingMode.OneWayToSource }));
        theme.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF10141Du)));
        theme.Add(new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFAAB2C4u)));
        // The brush is looked up once, when the theme is built, so later replacement of that
        // resource does not reach this theme.
        theme.Add(new Setter(TemplatedControl.BorderBrushProperty, this.FindResource("EvrizoAccentBrush")));
        theme.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(6.0, 3.0, 6.0, 3.0)));

        return theme;
    }

    private ControlTheme CreateNodeOutputTheme()
    {
        // The output theme uses the same setters as the input theme, so a change to one usually
        // belongs in both.
        var theme = new ControlTheme(typeof(NodeOutput))
        {
            BasedOn = this.FindResource(typeof(NodeOutput)) as ControlTheme
        };

        theme.Add(new Setter(NodeOutput.HeaderProperty, new ReflectionBinding("Title")));
        theme.Add(new Setter(Connector.IsConnectedProperty, new ReflectionBinding("IsConnected")));
        theme.Add(new Setter(Connector.AnchorProperty,
            new ReflectionBinding("Anchor") { Mode = BindingMode.OneWayToSource }));
        theme.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF10141Du)));
        theme.Add(new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFAAB2C4u)));
        theme.Add(new Setter(TemplatedControl.BorderBrushProperty, this.FindResource("EvrizoAccentBrush")));
        theme.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(6.0, 3.0, 6.0, 3.0)));

        return theme;
    }
}
