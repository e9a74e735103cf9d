// Stands in for the Nodify node-editor library for Avalonia (not served here): only the members
// that the flow editor (Evrizo.App) and the ADE flow canvas (Evrizo.Ade) use.
using Avalonia;
using Avalonia.Media;

namespace Nodify
{
    /// <summary>A wire drawn as a curve that leaves its source and enters its target horizontally.</summary>
    public class Connection : BaseConnection
    {
        protected override void DrawPath(StreamGeometryContext context, Point source, Point target)
        {
            var bend = Math.Max(Math.Abs(target.X - source.X) / 2, 30);
            context.BeginFigure(source, false);
            context.CubicBezierTo(
                new Point(source.X + bend, source.Y),
                new Point(target.X - bend, target.Y),
                target);
            context.EndFigure(false);
        }
    }
}
