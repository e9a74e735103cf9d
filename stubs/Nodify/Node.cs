// Stands in for the Nodify node-editor library for Avalonia (not served here): only the members
// that the flow editor (Evrizo.App) and the ADE flow canvas (Evrizo.Ade) use. The rest of Node is
// CompiledAvaloniaXaml/src/Nodify/Node.axaml.cs, with its theme Node.axaml.
using System.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace Nodify
{
    public partial class Node
    {
        /// <summary>The items shown as input connectors, on the left, through <see cref="InputConnectorTemplate"/>.</summary>
        public static readonly StyledProperty<IEnumerable?> InputProperty =
            AvaloniaProperty.Register<Node, IEnumerable?>(nameof(Input));

        /// <summary>The items shown as output connectors, on the right, through <see cref="OutputConnectorTemplate"/>.</summary>
        public static readonly StyledProperty<IEnumerable?> OutputProperty =
            AvaloniaProperty.Register<Node, IEnumerable?>(nameof(Output));

        public IEnumerable? Input
        {
            get => GetValue(InputProperty);
            set => SetValue(InputProperty, value);
        }

        public IEnumerable? Output
        {
            get => GetValue(OutputProperty);
            set => SetValue(OutputProperty, value);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            if (change.Property == HeaderProperty || change.Property == HeaderTemplateProperty)
            {
                PseudoClasses.Set(":has-header", HasHeader);
            }
            else if (change.Property == IsSelectedProperty && Editor is { } editor)
            {
                // The connectors shown so far follow the node; those realized later join through
                // the element-prepared callback.
                foreach (var connector in this.GetVisualDescendants().OfType<Connector>().Where(c => c.Node == this))
                {
                    if (IsSelected)
                    {
                        editor.AddSelectedConnector(connector);
                    }
                    else
                    {
                        editor.RemoveSelectedConnector(connector);
                    }
                }
            }
        }
    }
}
