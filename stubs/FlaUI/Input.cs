// Stands in for FlaUI (FlaUI.Core and FlaUI.UIA3), which no registry here serves: only the members
// that the Windows helper uses. Windows UI Automation can't run here, so every entry point
// throws PlatformNotSupportedException; the types it would hand out are abstract.
using System.Drawing;
using FlaUI.Core.WindowsAPI;

namespace FlaUI.Core.Input
{
    public enum MouseButton
    {
        Left,
        Right,
    }

    /// <summary>The system mouse, in screen pixels.</summary>
    public static class Mouse
    {
        public static Point Position => throw StandIn.Unavailable();

        public static void MoveTo(int newX, int newY) => throw StandIn.Unavailable();

        public static void MoveTo(Point newPosition) => throw StandIn.Unavailable();

        public static void Click(MouseButton mouseButton = MouseButton.Left) => throw StandIn.Unavailable();

        public static void DoubleClick(MouseButton mouseButton = MouseButton.Left) => throw StandIn.Unavailable();

        public static void Drag(Point startingPoint, Point endingPoint, MouseButton mouseButton = MouseButton.Left) =>
            throw StandIn.Unavailable();

        /// <summary>Turns the wheel; negative lines scroll down.</summary>
        public static void Scroll(double lines) => throw StandIn.Unavailable();
    }

    /// <summary>The system keyboard.</summary>
    public static class Keyboard
    {
        /// <summary>Presses the keys in order, then releases them in reverse order.</summary>
        public static void TypeSimultaneously(params VirtualKeyShort[] virtualKeys) => throw StandIn.Unavailable();
    }
}
