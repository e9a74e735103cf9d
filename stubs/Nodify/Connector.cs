// Stands in for the Nodify node-editor library for Avalonia (not served here): only the members
// that the flow editor (Evrizo.App) and the ADE flow canvas (Evrizo.Ade) use.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.VisualTree;

namespace Nodify
{
    /// <summary>
    /// A port of a node. It keeps <see cref="Anchor"/> at the centre of its <c>PART_Connector</c>
    /// part, in canvas coordinates, and a drag that starts on it draws a connection to another
    /// connector.
    /// </summary>
    public class Connector : TemplatedControl
    {
        public static readonly StyledProperty<Point> AnchorProperty =
            AvaloniaProperty.Register<Connector, Point>(nameof(Anchor));

        public static readonly StyledProperty<bool> IsConnectedProperty =
            AvaloniaProperty.Register<Connector, bool>(nameof(IsConnected));

        private Control? _port;
        private IElementPreparedCallback<Connector>? _preparedCallback;
        private bool _connecting;

        public Point Anchor
        {
            get => GetValue(AnchorProperty);
            set => SetValue(AnchorProperty, value);
        }

        public bool IsConnected
        {
            get => GetValue(IsConnectedProperty);
            set => SetValue(IsConnectedProperty, value);
        }

        /// <summary>The node this connector belongs to.</summary>
        public Node? Node { get; private set; }

        /// <summary>The editor this connector is shown in.</summary>
        public NodifyEditor? Editor { get; private set; }

        internal void SetSelected(bool selected) => PseudoClasses.Set(":selected", selected);

        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);
            _port = e.NameScope.Find<Control>("PART_Connector");
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            if (change.Property == IsConnectedProperty)
            {
                PseudoClasses.Set(":connected", IsConnected);
            }
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            Editor = this.FindAncestorOfType<NodifyEditor>();
            Node = this.FindAncestorOfType<Node>();
            LayoutUpdated += OnLayoutUpdated;

            _preparedCallback = this.GetVisualAncestors().OfType<IElementPreparedCallback<Connector>>().FirstOrDefault();
            if (_preparedCallback is not null)
            {
                var container = this.GetVisualParent() as Control;
                var index = container is null ? -1 : ItemsControl.ItemsControlFromItemContainer(container)?.IndexFromContainer(container) ?? -1;
                _preparedCallback.ElementPrepared(this, DataContext ?? this, index);
            }
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            LayoutUpdated -= OnLayoutUpdated;
            _preparedCallback?.ElementCleared(this);
            _preparedCallback = null;
            base.OnDetachedFromVisualTree(e);
        }

        private void OnLayoutUpdated(object? sender, EventArgs e) => UpdateAnchor();

        /// <summary>Moves <see cref="Anchor"/> to where the port is now drawn on the canvas.</summary>
        protected void UpdateAnchor()
        {
            var port = _port ?? this;
            if (Editor?.ItemsPanelRoot is not { } canvas
                || port.TranslatePoint(new Point(port.Bounds.Width / 2, port.Bounds.Height / 2), canvas) is not { } anchor)
            {
                return;
            }

            if (anchor != Anchor)
            {
                SetCurrentValue(AnchorProperty, anchor);
            }
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            if (e.Handled || Editor is null || Editor.IsPanning || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                return;
            }

            UpdateAnchor();
            Editor.BeginConnecting(this);
            _connecting = true;
            e.Pointer.Capture(this);
            e.Handled = true;
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            if (_connecting && Editor?.ItemsPanelRoot is { } canvas)
            {
                Editor.UpdateConnecting(e.GetPosition(canvas));
                e.Handled = true;
            }
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            if (!_connecting || Editor is null)
            {
                return;
            }

            _connecting = false;
            e.Pointer.Capture(null);
            Editor.EndConnecting(Editor.ConnectorAt(e.GetPosition(Editor)));
            e.Handled = true;
        }

        protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
        {
            base.OnPointerCaptureLost(e);
            if (_connecting)
            {
                _connecting = false;
                Editor?.EndConnecting(null);
            }
        }
    }
}
