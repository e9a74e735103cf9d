// Stands in for the Nodify node-editor library for Avalonia (not served here): only the members
// that the flow editor (Evrizo.App) and the ADE flow canvas (Evrizo.Ade) use.
using System.Collections;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Nodify
{
    /// <summary>
    /// A canvas of items (nodes) and the connections between their connectors. The left button
    /// selects (by click, Ctrl+click or a rectangle dragged over the background), drags the
    /// selection and draws connections between connectors; the middle or right button drags the
    /// view and the wheel zooms it at the pointer.
    /// </summary>
    public class NodifyEditor : SelectingItemsControl
    {
        /// <summary>
        /// This stub fixes the zoom bounds as constants, unlike Nodify, where MinViewportZoom and
        /// MaxViewportZoom are settable properties.
        /// </summary>
        private const double MinZoom = 0.1;
        private const double MaxZoom = 4;
        private const double ZoomStep = 1.1;
        private const double PanThreshold = 4;

        public static readonly StyledProperty<IEnumerable?> ConnectionsProperty =
            AvaloniaProperty.Register<NodifyEditor, IEnumerable?>(nameof(Connections));

        public static readonly StyledProperty<IDataTemplate?> ConnectionTemplateProperty =
            AvaloniaProperty.Register<NodifyEditor, IDataTemplate?>(nameof(ConnectionTemplate));

        public static readonly StyledProperty<Point> ViewportLocationProperty =
            AvaloniaProperty.Register<NodifyEditor, Point>(nameof(ViewportLocation), defaultBindingMode: BindingMode.TwoWay);

        public static readonly StyledProperty<double> ViewportZoomProperty =
            AvaloniaProperty.Register<NodifyEditor, double>(nameof(ViewportZoom), 1, defaultBindingMode: BindingMode.TwoWay,
                coerce: (_, zoom) => Math.Clamp(zoom, MinZoom, MaxZoom));

        public static readonly StyledProperty<ICommand?> ConnectionCompletedCommandProperty =
            AvaloniaProperty.Register<NodifyEditor, ICommand?>(nameof(ConnectionCompletedCommand));

        public static readonly StyledProperty<ICommand?> ItemsDragCompletedCommandProperty =
            AvaloniaProperty.Register<NodifyEditor, ICommand?>(nameof(ItemsDragCompletedCommand));

        public static new readonly DirectProperty<SelectingItemsControl, IList?> SelectedItemsProperty =
            SelectingItemsControl.SelectedItemsProperty;

        private Control? _viewport;
        private PendingConnection? _pendingConnection;
        private Control? _selectionRectangle;
        private Connector? _connectFrom;
        private Point? _panFrom;
        private Point? _rightPressedAt;
        private Point? _selectFrom;

        public NodifyEditor()
        {
            SelectionMode = SelectionMode.Multiple;
        }

        public IEnumerable? Connections
        {
            get => GetValue(ConnectionsProperty);
            set => SetValue(ConnectionsProperty, value);
        }

        public IDataTemplate? ConnectionTemplate
        {
            get => GetValue(ConnectionTemplateProperty);
            set => SetValue(ConnectionTemplateProperty, value);
        }

        /// <summary>The canvas point shown at the top left corner of the editor.</summary>
        public Point ViewportLocation
        {
            get => GetValue(ViewportLocationProperty);
            set => SetValue(ViewportLocationProperty, value);
        }

        /// <summary>How many screen pixels one canvas unit takes.</summary>
        public double ViewportZoom
        {
            get => GetValue(ViewportZoomProperty);
            set => SetValue(ViewportZoomProperty, value);
        }

        /// <summary>
        /// Run when a connection is dragged from one connector to another, with the pair of their
        /// data contexts (the connector dragged from first).
        /// </summary>
        public ICommand? ConnectionCompletedCommand
        {
            get => GetValue(ConnectionCompletedCommandProperty);
            set => SetValue(ConnectionCompletedCommandProperty, value);
        }

        /// <summary>Run when a drag of the selected items ends, once their locations are set.</summary>
        public ICommand? ItemsDragCompletedCommand
        {
            get => GetValue(ItemsDragCompletedCommandProperty);
            set => SetValue(ItemsDragCompletedCommandProperty, value);
        }

        public new IList? SelectedItems
        {
            get => base.SelectedItems;
            set => base.SelectedItems = value;
        }

        /// <summary>Whether the view is being dragged.</summary>
        public bool IsPanning { get; private set; }

        /// <summary>Shows <paramref name="connector"/> as one of the selection's connectors.</summary>
        public void AddSelectedConnector(Connector connector) => connector.SetSelected(true);

        public void RemoveSelectedConnector(Connector connector) => connector.SetSelected(false);

        protected override Control CreateContainerForItemOverride(object? item, int index, object? recycleKey) => new ItemContainer();

        protected override bool NeedsContainerOverride(object? item, int index, out object? recycleKey) =>
            NeedsContainer<ItemContainer>(item, out recycleKey);

        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);
            _viewport = e.NameScope.Find<Control>("PART_Viewport");
            _pendingConnection = e.NameScope.Find<PendingConnection>("PART_PendingConnection");
            _selectionRectangle = e.NameScope.Find<Control>("PART_SelectionRectangle");
            UpdateViewportTransform();
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            if (change.Property == ViewportLocationProperty || change.Property == ViewportZoomProperty)
            {
                UpdateViewportTransform();
            }
        }

        private void UpdateViewportTransform()
        {
            if (_viewport is not null)
            {
                _viewport.RenderTransform = new MatrixTransform(
                    Matrix.CreateTranslation(-ViewportLocation.X, -ViewportLocation.Y) * Matrix.CreateScale(ViewportZoom, ViewportZoom));
            }
        }

        /// <summary>Selects <paramref name="container"/>: alone, or toggled within the selection.</summary>
        internal void Select(ItemContainer container, bool toggle)
        {
            var index = IndexFromContainer(container);
            if (index < 0)
            {
                return;
            }

            if (!toggle)
            {
                Selection.BeginBatchUpdate();
                Selection.Clear();
                Selection.Select(index);
                Selection.EndBatchUpdate();
            }
            else if (Selection.IsSelected(index))
            {
                Selection.Deselect(index);
            }
            else
            {
                Selection.Select(index);
            }
        }

        internal void MoveSelection(Vector delta)
        {
            foreach (var container in GetRealizedContainers().OfType<ItemContainer>().Where(c => c.IsSelected))
            {
                container.SetCurrentValue(ItemContainer.LocationProperty, container.Location + delta);
            }
        }

        internal void CompleteDrag()
        {
            if (ItemsDragCompletedCommand is { } command && command.CanExecute(null))
            {
                command.Execute(null);
            }
        }

        internal void BeginConnecting(Connector source)
        {
            _connectFrom = source;
            if (_pendingConnection is not null)
            {
                _pendingConnection.Source = source.Anchor;
                _pendingConnection.Target = source.Anchor;
                _pendingConnection.IsVisible = true;
            }
        }

        internal void UpdateConnecting(Point canvasPoint)
        {
            if (_pendingConnection is not null)
            {
                _pendingConnection.Target = canvasPoint;
            }
        }

        /// <summary>Ends the drag begun by <see cref="BeginConnecting"/>, connecting to <paramref name="target"/> if there is one.</summary>
        internal void EndConnecting(Connector? target)
        {
            var source = _connectFrom;
            _connectFrom = null;
            if (_pendingConnection is not null)
            {
                _pendingConnection.IsVisible = false;
            }

            if (source is null || target is null || target == source)
            {
                return;
            }

            var ends = (source.DataContext, target.DataContext);
            if (ConnectionCompletedCommand is { } command && command.CanExecute(ends))
            {
                command.Execute(ends);
            }
        }

        /// <summary>The connector under <paramref name="point"/>, in editor coordinates.</summary>
        internal Connector? ConnectorAt(Point point) =>
            this.GetInputElementsAt(point)
                .OfType<Visual>()
                .Select(v => v.GetSelfAndVisualAncestors().OfType<Connector>().FirstOrDefault())
                .FirstOrDefault(c => c is not null);

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            if (e.Handled)
            {
                return;
            }

            Focus();
            var properties = e.GetCurrentPoint(this).Properties;
            if (properties.IsMiddleButtonPressed)
            {
                BeginPanning(e);
            }
            else if (properties.IsRightButtonPressed)
            {
                // Left unhandled: a right click without a drag is for the application.
                _rightPressedAt = e.GetPosition(this);
            }
            else if (properties.IsLeftButtonPressed && ItemsPanelRoot is { } canvas)
            {
                _selectFrom = e.GetPosition(canvas);
                UpdateSelectionRectangle(_selectFrom.Value);
                e.Pointer.Capture(this);
                e.Handled = true;
            }
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            var position = e.GetPosition(this);
            if (_rightPressedAt is { } pressedAt && !IsPanning && e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
            {
                var moved = position - pressedAt;
                if (Math.Abs(moved.X) > PanThreshold || Math.Abs(moved.Y) > PanThreshold)
                {
                    BeginPanning(e);
                    _panFrom = pressedAt;
                }
            }

            if (IsPanning && _panFrom is { } from)
            {
                SetCurrentValue(ViewportLocationProperty, ViewportLocation - (position - from) / ViewportZoom);
                _panFrom = position;
                e.Handled = true;
            }
            else if (_selectFrom is not null && ItemsPanelRoot is { } canvas)
            {
                UpdateSelectionRectangle(e.GetPosition(canvas));
                e.Handled = true;
            }
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            _rightPressedAt = null;
            if (IsPanning)
            {
                EndPanning();
                e.Pointer.Capture(null);
                e.Handled = true;
            }
            else if (_selectFrom is { } from && ItemsPanelRoot is { } canvas)
            {
                _selectFrom = null;
                SelectArea(new Rect(from, e.GetPosition(canvas)).Normalize(), e.KeyModifiers.HasFlag(KeyModifiers.Control));
                e.Pointer.Capture(null);
                e.Handled = true;
            }
        }

        protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
        {
            base.OnPointerCaptureLost(e);
            EndPanning();
            _selectFrom = null;
            if (_selectionRectangle is not null)
            {
                _selectionRectangle.IsVisible = false;
            }
        }

        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            base.OnPointerWheelChanged(e);
            if (e.Handled || e.Delta.Y == 0)
            {
                return;
            }

            // The canvas point under the pointer stays under it.
            var pointer = e.GetPosition(this);
            var under = ViewportLocation + pointer / ViewportZoom;
            SetCurrentValue(ViewportZoomProperty, ViewportZoom * Math.Pow(ZoomStep, Math.Sign(e.Delta.Y)));
            SetCurrentValue(ViewportLocationProperty, under - pointer / ViewportZoom);
            e.Handled = true;
        }

        private void BeginPanning(PointerEventArgs e)
        {
            IsPanning = true;
            _panFrom = e.GetPosition(this);
            e.Pointer.Capture(this);
            e.Handled = true;
        }

        private void EndPanning()
        {
            IsPanning = false;
            _panFrom = null;
        }

        private void UpdateSelectionRectangle(Point to)
        {
            if (_selectionRectangle is null || _selectFrom is not { } from)
            {
                return;
            }

            // The rectangle is drawn over the canvas, in the editor's own coordinates.
            var area = new Rect(ToEditor(from), ToEditor(to)).Normalize();
            Canvas.SetLeft(_selectionRectangle, area.X);
            Canvas.SetTop(_selectionRectangle, area.Y);
            _selectionRectangle.Width = area.Width;
            _selectionRectangle.Height = area.Height;
            _selectionRectangle.IsVisible = true;
        }

        private Point ToEditor(Point canvasPoint) =>
            new((canvasPoint.X - ViewportLocation.X) * ViewportZoom, (canvasPoint.Y - ViewportLocation.Y) * ViewportZoom);

        /// <summary>
        /// Selects the items that <paramref name="area"/> (canvas coordinates) touches, in place of the
        /// selection or, with <paramref name="add"/>, besides it.
        /// </summary>
        private void SelectArea(Rect area, bool add)
        {
            if (_selectionRectangle is not null)
            {
                _selectionRectangle.IsVisible = false;
            }

            Selection.BeginBatchUpdate();
            if (!add)
            {
                Selection.Clear();
            }

            foreach (var container in GetRealizedContainers().OfType<ItemContainer>())
            {
                if (area.Intersects(container.Bounds) || container.Bounds.Contains(area.TopLeft))
                {
                    Selection.Select(IndexFromContainer(container));
                }
            }

            Selection.EndBatchUpdate();
        }
    }
}
