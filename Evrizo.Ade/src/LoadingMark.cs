/*
 * Draws an animated loading mark: two blue nodes meet at a junction that branches to a lime node
 * and a mint node, with a signal travelling along each connecting line. Cycle is scaled to
 * seconds, and each line and node gets its own delay, so activity moves from the upper and lower
 * nodes through the junction out to the two branches.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Evrizo.Ade;

public sealed partial class LoadingMark : Control
{
    public static readonly StyledProperty<double> CycleProperty =
        AvaloniaProperty.Register<LoadingMark, double>(nameof(Cycle));

    private static readonly Point Upper = new(55, 54);
    private static readonly Point Lower = new(55, 190);
    private static readonly Point Junction = new(55, 121);
    private static readonly Point Lime = new(145, 54);
    private static readonly Point Mint = new(145, 190);
    private static readonly IBrush Field = new RadialGradientBrush
    {
        GradientStops = [
            new GradientStop(Color.Parse("#88172744"), 0),
            new GradientStop(Color.Parse("#00172744"), 1),
        ],
    }.ToImmutable();
    private static readonly Pen Rail = new(Brush.Parse("#294FC0"), 7);
    private static readonly Pen Signal = new(Brush.Parse("#B3D8FF"), 3, lineCap: PenLineCap.Round);
    private static readonly NodePaint BlueNode = new("#7598FF", "#4E79FF", "#315DE5", "#98B3FF");
    private static readonly NodePaint LimeNode = new("#D1FB75", "#B5EE46", "#93CA2C", "#DCFF9D");
    private static readonly NodePaint MintNode = new("#98F9E9", "#48DFCD", "#28BDA9", "#B4FFF2");

    public double Cycle
    {
        get => this.GetValue(CycleProperty);
        set => this.SetValue(CycleProperty, value);
    }

    /// <summary>
    /// Registering Cycle as render-affecting makes every change to it redraw the control.
    /// </summary>
    static LoadingMark() => AffectsRender<LoadingMark>(CycleProperty);

    public override void Render(DrawingContext context)
    {
        // A Cycle of 1 corresponds to 3.8 seconds of animation time.
        var seconds = this.Cycle * 3.8;
        // Soft radial backdrop centred at (100, 121) with radii 100 by 121, fading to transparent
        // at its rim.
        context.DrawEllipse(Field, null, new Point(100, 121), 100, 121);
        Connection(context, Upper, Junction, seconds);
        // The lower line lags the upper by 0.12 s, and the branch lines start 1.05 s and 1.29 s
        // in.
        Connection(context, Lower, Junction, seconds - 0.12);
        Connection(context, Junction, Lime, seconds - 1.05);
        Connection(context, Junction, Mint, seconds - 1.29);
        BlueNode.Draw(context, Upper, 34, seconds);
        BlueNode.Draw(context, Lower, 34, seconds - 0.12);
        BlueNode.Draw(context, Junction, 24, seconds - 1.05);
        LimeNode.Draw(context, Lime, 34, seconds - 2.06);
        MintNode.Draw(context, Mint, 34, seconds - 2.30);
    }

    private static void Connection(DrawingContext context, Point start, Point end, double seconds)
    {
        context.DrawLine(Rail, start, end);
        // Each signal waits 0.22 s past its delay and then runs for 1.1 s. At seconds 0.77,
        // progress is (0.77 - 0.22) / 1.1 = 0.5.
        var progress = Math.Clamp((seconds - 0.22) / 1.1, 0, 1);
        // The cosine ease goes from 0 to 1 and is stretched to 1.22. The head clamps at the end
        // while the tail, 0.22 behind, catches up. At progress 0.5, eased is 0.61, and the signal
        // spans 39% to 61% of the line.
        var eased = (1 - Math.Cos(progress * Math.PI)) / 2 * 1.22;
        // Before the start and after the finish, only the plain rail is drawn.
        if (progress is <= 0 or >= 1)
        {
            return;
        }
        var vector = end - start;
        var tail = Math.Max(0, eased - 0.22);
        context.DrawLine(Signal, start + vector * tail, start + vector * Math.Min(1, eased));
    }

    private sealed partial class NodePaint
    {
        private readonly Color glow;
        private readonly Pen edge;
        private readonly IBrush face;

        /// <summary>
        /// The body colour also serves as the glow colour. The face runs highlight, then body at
        /// 40%, then shade, from the top-left corner to a point 35% across the bottom.
        /// </summary>
        public NodePaint(string highlight, string body, string shade, string rim)
        {
            this.glow = Color.Parse(body);
            this.edge = new Pen(Brush.Parse(rim), 0.75);
            this.face = new LinearGradientBrush
            {
                StartPoint = RelativePoint.TopLeft,
                EndPoint = new RelativePoint(0.35, 1, RelativeUnit.Relative),
                GradientStops = [
                    new GradientStop(Color.Parse(highlight), 0),
                    new GradientStop(Color.Parse(body), 0.40),
                    new GradientStop(Color.Parse(shade), 1),
                ],
            }.ToImmutable();
        }
    }
}
