// Stands in for the Nodify node-editor library for Avalonia (not served here): only the members
// that the flow editor (Evrizo.App) and the ADE flow canvas (Evrizo.Ade) use.
using Avalonia;
using Avalonia.Media;
using Avalonia.Rendering;
using Avalonia.VisualTree;
using Nodify.Compatibility;

namespace Nodify
{
    /// <summary>
    /// A wire between two points of the editor's canvas, usually the anchors of two connectors. It
    /// ends in an arrow head at <see cref="Target"/>, painted with <see cref="WpfShape.Fill"/>.
    /// </summary>
    public abstract class BaseConnection : WpfShape, ICustomHitTest
    {
        private const double ArrowLength = 8;
        private const double HitTolerance = 4;

        public static readonly StyledProperty<Point> SourceProperty =
            AvaloniaProperty.Register<BaseConnection, Point>(nameof(Source));

        public static readonly StyledProperty<Point> TargetProperty =
            AvaloniaProperty.Register<BaseConnection, Point>(nameof(Target));

        private Geometry? _path;
        private Geometry? _arrow;

        static BaseConnection()
        {
            AffectsMeasure<BaseConnection>(SourceProperty, TargetProperty);
            AffectsRender<BaseConnection>(SourceProperty, TargetProperty);
        }

        public Point Source
        {
            get => GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        public Point Target
        {
            get => GetValue(TargetProperty);
            set => SetValue(TargetProperty, value);
        }

        /// <summary>
        /// The part of the canvas the drawing covers; <see cref="NodifyCanvas"/> places the wire there,
        /// so it can be hit wherever it runs.
        /// </summary>
        internal Rect Extent { get; private set; }

        protected override Geometry? DefiningGeometry => _path;

        protected override Geometry? FillGeometry => _arrow;

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            // A wire that keeps its size but moves still has to be placed anew on the canvas.
            if (change.Property == SourceProperty || change.Property == TargetProperty)
            {
                this.FindAncestorOfType<NodifyCanvas>()?.InvalidateArrange();
            }
        }

        /// <summary>Builds the wire from <paramref name="source"/> to <paramref name="target"/>.</summary>
        protected abstract void DrawPath(StreamGeometryContext context, Point source, Point target);

        protected override Size MeasureOverride(Size availableSize)
        {
            var path = new StreamGeometry();
            using (var context = path.Open())
            {
                DrawPath(context, Source, Target);
            }

            var arrow = new StreamGeometry();
            using (var context = arrow.Open())
            {
                context.BeginFigure(Target, true);
                context.LineTo(new Point(Target.X - ArrowLength, Target.Y - ArrowLength / 2));
                context.LineTo(new Point(Target.X - ArrowLength, Target.Y + ArrowLength / 2));
                context.EndFigure(true);
            }

            var margin = StrokeThickness / 2 + HitTolerance;
            Extent = path.Bounds.Union(arrow.Bounds).Inflate(margin);

            var toLocal = new TranslateTransform(-Extent.X, -Extent.Y);
            path.Transform = toLocal;
            arrow.Transform = toLocal;
            _path = path;
            _arrow = arrow;
            return Extent.Size;
        }

        public bool HitTest(Point point)
        {
            if (_path is null)
            {
                return false;
            }

            var pen = new Pen(Brushes.Transparent, StrokeThickness + 2 * HitTolerance);
            return _path.StrokeContains(pen, point) || (_arrow?.FillContains(point) ?? false);
        }
    }
}
