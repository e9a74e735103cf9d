// Stands in for the Nodify node-editor library for Avalonia (not served here): only the members
// that the flow editor (Evrizo.App) and the ADE flow canvas (Evrizo.Ade) use.
using Avalonia.Controls;

namespace Nodify
{
    /// <summary>
    /// Told by the elements shown for a control's items when they are realized and when they are
    /// cleared away. The nearest such control above the element is told.
    /// </summary>
    public interface IElementPreparedCallback<in T> where T : Control
    {
        /// <summary><paramref name="element"/> is shown for <paramref name="child"/>, the item at <paramref name="index"/>.</summary>
        void ElementPrepared(T element, object child, int index);

        void ElementCleared(T element);
    }
}
