// Stands in for the Nodify node-editor library for Avalonia (not served here): only the members
// that the flow editor (Evrizo.App) and the ADE flow canvas (Evrizo.Ade) use.
using Avalonia;
using Avalonia.Media;

namespace Nodify
{
    /// <summary>
    /// The wire shown while a connection is dragged out of a connector, from that connector's anchor
    /// to the pointer. <see cref="NodifyEditor"/> shows and moves it.
    /// </summary>
    public class PendingConnection : BaseConnection
    {
        protected override void DrawPath(StreamGeometryContext context, Point source, Point target)
        {
            context.BeginFigure(source, false);
            context.LineTo(target);
            context.EndFigure(false);
        }
    }
}
