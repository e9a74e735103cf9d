namespace Evrizo.Core.Abstractions;

/// <summary>One input or output of a node.</summary>
/// <param name="Required">An input the node cannot run without; on an output, the promise of
/// exactly one message on every successful activation.</param>
/// <param name="MaxConnections">How many connections an input accepts.</param>
/// <param name="AcceptsBackEdge">An input that may close a loop (a looper's feedback).</param>
/// <param name="MaxBurst">The most messages one activation emits on an output; an edge's capacity
/// must hold a whole burst.</param>
public sealed record PortDescriptor(
    string Name,
    PortKind Kind,
    bool Required = false,
    int MaxConnections = 1,
    bool AcceptsBackEdge = false,
    int MaxBurst = 1)
{
    /// <summary>An output that must carry exactly one message when its node succeeds.</summary>
    public bool IsExactlyOneOnSuccess => Required;
}
