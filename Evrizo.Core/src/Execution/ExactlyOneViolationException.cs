namespace Evrizo.Core.Execution;

/// <summary>A node succeeded but emitted other than exactly one message on an output that
/// requires one; the whole run is aborted.</summary>
public sealed class ExactlyOneViolationException : Exception
{
    public ExactlyOneViolationException(string nodeId, string port, int count)
        : base($"Node '{nodeId}' emitted {count} messages on output '{port}'; exactly one is required.")
    {
    }
}
