namespace Evrizo.Core.Abstractions;

/// Stream a node writes output to. The stream tag says how the text is to be interpreted.
public enum OutputStream
{
    StdOut,
    StdErr,
}

/// The single enable-flag a node is handed at the start of a run. There is one abstract
/// flag — output can be turned on or off — not two booleans for StdOut and StdErr. The
/// OutputStream passed to Write is a tag for interpreting the text, not a permission.
public interface INodeOutput
{
    /// When false, output is switched off.
    bool IsEnabled { get; }

    void Write(OutputStream stream, string text);
}

public static class NodeOutput
{
    /// <summary>
    /// A sink with output switched off; writes through it do nothing.
    /// </summary>
    public static INodeOutput None { get; } = new NoOutput();

    private sealed class NoOutput : INodeOutput
    {
        /// <summary>
        /// Always false, so callers checking IsEnabled can skip building output text.
        /// </summary>
        public bool IsEnabled => false;
        /// <summary>
        /// Discards both streams; the tag is ignored because output is off.
        /// </summary>
        public void Write(OutputStream stream, string text) { }
    }
}
