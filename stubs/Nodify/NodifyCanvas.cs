// Stands in for the Nodify node-editor library for Avalonia (not served here): only the members
// that the flow editor (Evrizo.App) and the ADE flow canvas (Evrizo.Ade) use.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;

namespace Nodify
{
    /// <summary>
    /// The editor's unbounded canvas: an <see cref="ItemContainer"/> sits at its
    /// <see cref="ItemContainer.Location"/>, a wire (or the presenter of one) over the part it
    /// covers, and anything else at the origin.
    /// </summary>
    public class NodifyCanvas : Panel
    {
        static NodifyCanvas()
        {
            AffectsParentArrange<NodifyCanvas>(ItemContainer.LocationProperty);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (var child in Children)
            {
                child.Measure(Size.Infinity);
            }

            return default;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (var child in Children)
            {
                var origin = child switch
                {
                    ItemContainer container => container.Location,
                    BaseConnection connection => connection.Extent.Position,
                    ContentPresenter { Child: BaseConnection connection } => connection.Extent.Position,
                    _ => default,
                };
                child.Arrange(new Rect(origin, child.DesiredSize));
            }

            return finalSize;
        }
    }
}
