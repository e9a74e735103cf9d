// Stands in for FlaUI (FlaUI.Core and FlaUI.UIA3), which no registry here serves: only the members
// that the Windows helper uses. Windows UI Automation can't run here, so every entry point
// throws PlatformNotSupportedException; the types it would hand out are abstract.
using System.Drawing;

namespace FlaUI.Core.Tools
{
    public static class RectangleExtensions
    {
        /// <summary>The rectangle's centre point, rounded down.</summary>
        public static Point Center(this Rectangle rectangle) =>
            new(rectangle.X + rectangle.Width / 2, rectangle.Y + rectangle.Height / 2);
    }
}
