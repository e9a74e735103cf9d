using Avalonia;
using Avalonia.Media;

namespace Evrizo.Ade;

public sealed partial class LoadingMark
{
    private sealed partial class NodePaint
    {
        /// <summary>
        /// Draws the node at <paramref name="center"/>. From its delay on (seconds reaching 0) a
        /// halo of the node's colour swells and fades over 0.9 s, as the signal passes through.
        /// </summary>
        public void Draw(DrawingContext context, Point center, double radius, double seconds)
        {
            var strength = Math.Sin(Math.Clamp(seconds / 0.9, 0, 1) * Math.PI);
            if (strength > 0.01)
            {
                var halo = new RadialGradientBrush
                {
                    GradientStops = [
                        new GradientStop(Color.FromArgb((byte)(160 * strength), this.glow.R, this.glow.G, this.glow.B), 0.55),
                        new GradientStop(Color.FromArgb(0, this.glow.R, this.glow.G, this.glow.B), 1),
                    ],
                };
                context.DrawEllipse(halo, null, center, radius * 1.6, radius * 1.6);
            }
            context.DrawEllipse(this.face, this.edge, center, radius, radius);
        }
    }
}
