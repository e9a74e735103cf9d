// Stands in for the Nodify node-editor library for Avalonia (not served here): only the members
// that the flow editor (Evrizo.App) and the ADE flow canvas (Evrizo.Ade) use.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace Nodify
{
    /// <summary>
    /// The container of one editor item: it sits at <see cref="Location"/> on the canvas, is selected
    /// by a click (Ctrl toggles it), and a drag moves it with the rest of the selection.
    /// </summary>
    public class ItemContainer : SelectableItemContainer
    {
        public static readonly StyledProperty<Point> LocationProperty =
            AvaloniaProperty.Register<ItemContainer, Point>(nameof(Location), defaultBindingMode: BindingMode.TwoWay);

        public static readonly StyledProperty<IBrush?> SelectedBrushProperty =
            AvaloniaProperty.Register<ItemContainer, IBrush?>(nameof(SelectedBrush));

        public static readonly StyledProperty<Thickness> SelectedBorderThicknessProperty =
            AvaloniaProperty.Register<ItemContainer, Thickness>(nameof(SelectedBorderThickness));

        private Point? _dragFrom;
        private bool _dragged;

        public Point Location
        {
            get => GetValue(LocationProperty);
            set => SetValue(LocationProperty, value);
        }

        public IBrush? SelectedBrush
        {
            get => GetValue(SelectedBrushProperty);
            set => SetValue(SelectedBrushProperty, value);
        }

        public Thickness SelectedBorderThickness
        {
            get => GetValue(SelectedBorderThicknessProperty);
            set => SetValue(SelectedBorderThicknessProperty, value);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            if (change.Property == IsSelectedProperty)
            {
                PseudoClasses.Set(":selected", IsSelected);
                RaiseEvent(new RoutedEventArgs(SelectingItemsControl.IsSelectedChangedEvent));
            }
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            if (e.Handled || Editor is null || Editor.IsPanning || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                return;
            }

            var toggle = e.KeyModifiers.HasFlag(KeyModifiers.Control);
            // A press on an item already selected keeps the selection, so that it can all be dragged.
            if (toggle || !IsSelected)
            {
                Editor.Select(this, toggle);
            }

            Editor.Focus();
            _dragFrom = e.GetPosition(Editor.ItemsPanelRoot);
            _dragged = false;
            e.Pointer.Capture(this);
            e.Handled = true;
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            if (_dragFrom is not { } from || Editor is null || !IsSelected)
            {
                return;
            }

            var to = e.GetPosition(Editor.ItemsPanelRoot);
            Editor.MoveSelection(to - from);
            _dragFrom = to;
            _dragged = true;
            e.Handled = true;
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            if (_dragFrom is null || Editor is null)
            {
                return;
            }

            // A click without a drag on one item of a selection selects that item alone.
            if (!_dragged && !e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                Editor.Select(this, false);
            }

            EndDrag();
            e.Pointer.Capture(null);
            e.Handled = true;
        }

        protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
        {
            base.OnPointerCaptureLost(e);
            EndDrag();
        }

        private void EndDrag()
        {
            if (_dragFrom is null)
            {
                return;
            }

            _dragFrom = null;
            if (_dragged)
            {
                _dragged = false;
                Editor?.CompleteDrag();
            }
        }
    }
}
