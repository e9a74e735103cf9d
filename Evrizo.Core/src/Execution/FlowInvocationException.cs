namespace Evrizo.Core.Execution;

/// <summary>The artifacts passed to a run do not match its flow.input contract.</summary>
public sealed class FlowInvocationException : Exception
{
    public FlowInvocationException(string message) : base(message) { }
}
