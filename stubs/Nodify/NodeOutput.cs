// Stands in for the Nodify node-editor library for Avalonia (not served here): only the members
// that the flow editor (Evrizo.App) and the ADE flow canvas (Evrizo.Ade) use.
using Avalonia;

namespace Nodify
{
    /// <summary>An output port, drawn with its port on the right of its header.</summary>
    public class NodeOutput : Connector
    {
        public static readonly StyledProperty<object?> HeaderProperty =
            NodeInput.HeaderProperty.AddOwner<NodeOutput>();

        public object? Header
        {
            get => GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }
    }
}
