// Stands in for the Nodify node-editor library for Avalonia (not served here): only the members
// that the flow editor (Evrizo.App) and the ADE flow canvas (Evrizo.Ade) use.
using Avalonia;

namespace Nodify
{
    /// <summary>An input port, drawn with its port on the left of its header.</summary>
    public class NodeInput : Connector
    {
        public static readonly StyledProperty<object?> HeaderProperty =
            AvaloniaProperty.Register<NodeInput, object?>(nameof(Header));

        public object? Header
        {
            get => GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }
    }
}
