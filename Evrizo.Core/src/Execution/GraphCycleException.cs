namespace Evrizo.Core.Execution;

/// <summary>The graph has a cycle that does not pass through a back-edge input.</summary>
public sealed class GraphCycleException : Exception
{
    public GraphCycleException(string message) : base(message) { }
}
