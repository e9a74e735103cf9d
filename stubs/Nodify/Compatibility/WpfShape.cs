// Stands in for the Nodify node-editor library for Avalonia (not served here): only the members
// that the flow editor (Evrizo.App) and the ADE flow canvas (Evrizo.Ade) use.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;

namespace Nodify.Compatibility
{
    /// <summary>
    /// A control drawn from a geometry with a stroke, in the manner of a WPF shape. The fill paints
    /// the closed parts of the drawing, such as an arrow head.
    /// </summary>
    public abstract class WpfShape : Control
    {
        public static readonly StyledProperty<IBrush?> StrokeProperty =
            Shape.StrokeProperty.AddOwner<WpfShape>();

        public static readonly StyledProperty<IBrush?> FillProperty =
            Shape.FillProperty.AddOwner<WpfShape>();

        public static readonly StyledProperty<double> StrokeThicknessProperty =
            Shape.StrokeThicknessProperty.AddOwner<WpfShape>();

        static WpfShape()
        {
            AffectsRender<WpfShape>(StrokeProperty, FillProperty, StrokeThicknessProperty);
            AffectsMeasure<WpfShape>(StrokeThicknessProperty);
        }

        public IBrush? Stroke
        {
            get => GetValue(StrokeProperty);
            set => SetValue(StrokeProperty, value);
        }

        public IBrush? Fill
        {
            get => GetValue(FillProperty);
            set => SetValue(FillProperty, value);
        }

        public double StrokeThickness
        {
            get => GetValue(StrokeThicknessProperty);
            set => SetValue(StrokeThicknessProperty, value);
        }

        /// <summary>The outline to stroke, in this control's coordinates.</summary>
        protected abstract Geometry? DefiningGeometry { get; }

        /// <summary>The closed part to fill, in this control's coordinates; none by default.</summary>
        protected virtual Geometry? FillGeometry => null;

        public override void Render(DrawingContext context)
        {
            if (FillGeometry is { } fill && Fill is not null)
            {
                context.DrawGeometry(Fill, null, fill);
            }

            if (DefiningGeometry is { } outline && Stroke is not null && StrokeThickness > 0)
            {
                context.DrawGeometry(null, new Pen(Stroke, StrokeThickness), outline);
            }
        }
    }
}
