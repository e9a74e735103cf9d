// Stands in for the Nodify node-editor library for Avalonia (not served here): only the members
// that the flow editor (Evrizo.App) and the ADE flow canvas (Evrizo.Ade) use.
using Avalonia;
using Avalonia.Media;

namespace Nodify
{
    /// <summary>
    /// A wire drawn like a circuit trace: straight out of its source, a diagonal across, and straight
    /// into its target.
    /// </summary>
    public class CircuitConnection : BaseConnection
    {
        private const double Spacing = 20;

        protected override void DrawPath(StreamGeometryContext context, Point source, Point target)
        {
            var start = new Point(source.X + Spacing, source.Y);
            var end = new Point(target.X - Spacing, target.Y);
            // The diagonal runs at 45 degrees; what is left of the distance is run horizontally.
            var rise = end.Y - start.Y;
            var run = end.X - start.X;
            var diagonal = Math.Min(Math.Abs(rise), Math.Abs(run)) * Math.Sign(run);

            context.BeginFigure(source, false);
            context.LineTo(start);
            context.LineTo(new Point(start.X + (run - diagonal) / 2, start.Y));
            context.LineTo(new Point(end.X - (run - diagonal) / 2, end.Y));
            context.LineTo(end);
            context.LineTo(target);
            context.EndFigure(false);
        }
    }
}
