// Stands in for FlaUI (FlaUI.Core and FlaUI.UIA3), which no registry here serves: only the members
// that the Windows helper uses. Windows UI Automation can't run here, so every entry point
// throws PlatformNotSupportedException; the types it would hand out are abstract.
using FlaUI.Core.AutomationElements;

namespace FlaUI.Core
{
    /// <summary>An automation backend (UIA3 here).</summary>
    public abstract class AutomationBase : IDisposable
    {
        public abstract ITreeWalkerFactory TreeWalkerFactory { get; }

        /// <summary>The desktop, whose children are the top-level windows.</summary>
        public abstract AutomationElement GetDesktop();

        public abstract void Dispose();
    }

    public interface ITreeWalkerFactory
    {
        /// <summary>A walker over the control view of the element tree.</summary>
        ITreeWalker GetControlViewWalker();
    }

    public interface ITreeWalker
    {
        AutomationElement? GetFirstChild(AutomationElement element);

        AutomationElement? GetNextSibling(AutomationElement element);
    }

    /// <summary>A UIA property of an element, which the element may not support.</summary>
    public abstract class AutomationProperty<T>
    {
        public abstract bool IsSupported { get; }

        /// <summary>Throws when the property is not supported.</summary>
        public abstract T Value { get; }

        public abstract T ValueOrDefault { get; }

        public abstract bool TryGetValue(out T value);
    }

    /// <summary>A UIA control pattern of an element, which the element may not support.</summary>
    public abstract class AutomationPattern<T> where T : class
    {
        public abstract bool IsSupported { get; }

        /// <summary>Throws when the pattern is not supported.</summary>
        public abstract T Pattern { get; }

        public abstract T? PatternOrDefault { get; }
    }
}
