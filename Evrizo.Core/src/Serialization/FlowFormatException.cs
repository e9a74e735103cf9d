namespace Evrizo.Core.Serialization;

/// <summary>
/// A flow text that cannot be read, or a flow that cannot be written, in its format. The message
/// says what is wrong and, where it is known, which node or connection.
/// </summary>
public sealed class FlowFormatException : Exception
{
    public FlowFormatException(string message) : base(message) { }

    public FlowFormatException(string message, Exception inner) : base(message, inner) { }
}
