/*
 * Node is an editor item control that declares styled properties for header, footer, connector
 * sources, brushes, container themes and templates for its control template to bind to. It also
 * adds two behaviours. Pointer presses are ignored while the editor reports panning. Through the
 * element-prepared callback interface, it keeps the editor's set of selected connectors in step
 * with this node's selection: a connector prepared while the node is selected is added, and a
 * cleared connector is removed unless its own node is still selected.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using System.Collections.Generic;

namespace Nodify
{
    /// <summary>
    /// Represents a item in what <see cref="NodifyEditor"/> visualizes. 
    /// </summary>
    public partial class Node : SelectableItemContainer, IElementPreparedCallback<Connector>
    {
        #region Temporal Properties

        /// <summary>
        /// Declared as a nullable Size, so an unset value stays distinct from a real size such as 0
        /// by 0.
        /// </summary>
        public static readonly StyledProperty<Size?> DesiredSizeProperty =
            AvaloniaProperty.Register<Node, Size?>(nameof(DesiredSize));

        public Size? DesiredSize
        {
            get => GetValue(DesiredSizeProperty);
            set => SetValue(DesiredSizeProperty, value);
        }

        #endregion

        #region Dependency Properties

        public static readonly StyledProperty<object?> HeaderProperty =
            AvaloniaProperty.Register<Node, object?>(nameof(Header));

        public object? Header
        {
            get => GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }

        public static readonly StyledProperty<object?> FooterProperty =
            AvaloniaProperty.Register<Node, object?>(nameof(Footer));

        public object? Footer
        {
            get => GetValue(FooterProperty);
            set => SetValue(FooterProperty, value);
        }

        /// <summary>
        /// Content of this node will be bound to this collection
        /// </summary>
        public static readonly StyledProperty<IEnumerable<Connector>?> InputConnectorsSourceProperty =
            AvaloniaProperty.Register<Node, IEnumerable<Connector>?>(nameof(InputConnectorsSource));

        /// <summary>
        /// Accepts any enumerable of Connector or null; no change handler is registered here, so
        /// replacing the collection only updates the stored value and whatever binds to it.
        /// </summary>
        public IEnumerable<Connector>? InputConnectorsSource
        {
            get => GetValue(InputConnectorsSourceProperty);
            set => SetValue(InputConnectorsSourceProperty, value);
        }

        /// <summary>
        /// Content of this node will be bound to this collection
        /// </summary>
        public static readonly StyledProperty<IEnumerable<Connector>?> OutputConnectorsSourceProperty =
            AvaloniaProperty.Register<Node, IEnumerable<Connector>?>(nameof(OutputConnectorsSource));

        public IEnumerable<Connector>? OutputConnectorsSource
        {
            get => GetValue(OutputConnectorsSourceProperty);
            set => SetValue(OutputConnectorsSourceProperty, value);
        }
        public static readonly StyledProperty<IBrush?> ContentBrushProperty =
            AvaloniaProperty.Register<Node, IBrush?>(nameof(ContentBrush));

        public IBrush? ContentBrush
        {
            get => GetValue(ContentBrushProperty);
            set => SetValue(ContentBrushProperty, value);
        }

        public static readonly StyledProperty<IBrush?> HeaderBrushProperty =
            AvaloniaProperty.Register<Node, IBrush?>(nameof(HeaderBrush));

        public IBrush? HeaderBrush
        {
            get => GetValue(HeaderBrushProperty);
            set => SetValue(HeaderBrushProperty, value);
        }

        public static readonly StyledProperty<IBrush?> FooterBrushProperty =
            AvaloniaProperty.Register<Node, IBrush?>(nameof(FooterBrush));

        public IBrush? FooterBrush
        {
            get => GetValue(FooterBrushProperty);
            set => SetValue(FooterBrushProperty, value);
        }

        /// <summary>
        /// Typed as ControlTheme rather than Style, so whatever applies it must accept a theme; the
        /// footer counterpart below follows the same rule.
        /// </summary>
        public static readonly StyledProperty<ControlTheme?> HeaderContainerStyleProperty =
            AvaloniaProperty.Register<Node, ControlTheme?>(nameof(HeaderContainerStyle));

        public ControlTheme? HeaderContainerStyle
        {
            get => GetValue(HeaderContainerStyleProperty);
            set => SetValue(HeaderContainerStyleProperty, value);
        }

        public static readonly StyledProperty<ControlTheme?> FooterContainerStyleProperty =
            AvaloniaProperty.Register<Node, ControlTheme?>(nameof(FooterContainerStyle));

        public ControlTheme? FooterContainerStyle
        {
            get => GetValue(FooterContainerStyleProperty);
            set => SetValue(FooterContainerStyleProperty, value);
        }

        /// <summary>
        /// Input and output sides each have their own item template and panel template, so the two
        /// connector lists can be laid out independently.
        /// </summary>
        public static readonly StyledProperty<IDataTemplate?> InputConnectorTemplateProperty =
            AvaloniaProperty.Register<Node, IDataTemplate?>(nameof(InputConnectorTemplate));

        public IDataTemplate? InputConnectorTemplate
        {
            get => GetValue(InputConnectorTemplateProperty);
            set => SetValue(InputConnectorTemplateProperty, value);
        }

        public static readonly StyledProperty<IDataTemplate?> OutputConnectorTemplateProperty =
            AvaloniaProperty.Register<Node, IDataTemplate?>(nameof(OutputConnectorTemplate));

        public IDataTemplate? OutputConnectorTemplate
        {
            get => GetValue(OutputConnectorTemplateProperty);
            set => SetValue(OutputConnectorTemplateProperty, value);
        }

        public static readonly StyledProperty<IDataTemplate?> InputConnectorsPanelTemplateProperty =
            AvaloniaProperty.Register<Node, IDataTemplate?>(nameof(InputConnectorsPanelTemplate));

        public IDataTemplate? InputConnectorsPanelTemplate
        {
            get => GetValue(InputConnectorsPanelTemplateProperty);
            set => SetValue(InputConnectorsPanelTemplateProperty, value);
        }

        public static readonly StyledProperty<IDataTemplate?> OutputConnectorsPanelTemplateProperty =
            AvaloniaProperty.Register<Node, IDataTemplate?>(nameof(OutputConnectorsPanelTemplate));

        public IDataTemplate? OutputConnectorsPanelTemplate
        {
            get => GetValue(OutputConnectorsPanelTemplateProperty);
            set => SetValue(OutputConnectorsPanelTemplateProperty, value);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Either the content or a template is enough. For example, if Header is null but
        /// HeaderTemplate is set, HasHeader is true; it is false only when both are null. HasFooter
        /// follows the same rule.
        /// </summary>
        protected bool HasHeader => Header is not null || HeaderTemplate is not null;
        protected bool HasFooter => Footer is not null || FooterTemplate is not null;

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            // When an editor is attached and reports panning, the method returns without calling
            // the base handler, so the press is not handled by the base class. Without an editor,
            // the press always goes to the base class.
            if(Editor is not null && Editor.IsPanning)
            {
                return;
            }

            base.OnPointerPressed(e);
        }

        /// <summary>
        /// The child and index arguments are not used. The editor is reached through the
        /// connector's own Node rather than through this node, and the null-conditional chain makes
        /// the call a no-op when the connector has no node or that node has no editor.
        /// </summary>
        void IElementPreparedCallback<Connector>.ElementPrepared(Connector element, object child, int index)
        {
            // Only a selected node adds its newly prepared connectors, so connectors that appear
            // later join the selection their node already has.
            if (IsSelected)
            {
                element.Node?.Editor?.AddSelectedConnector(element);
            }
        }

        void IElementPreparedCallback<Connector>.ElementCleared(Connector element)
        {
            // This guard covers a null element as well as a connector with no node or editor, so
            // the removal below never dereferences null.
            if (element is null || element.Node?.Editor is null)
            {
                return;
            }

            // Only remove connector from selection if it's not the responsibility of the base node
            if (!element.Node.IsSelected)
            {
                // Removal happens only when the owning node is not selected. If that node is still
                // selected, the connector stays in the editor's selection, because its presence
                // there then follows from the node itself.
                element.Node.Editor.RemoveSelectedConnector(element);
            }
        }

        #endregion
    }
}
