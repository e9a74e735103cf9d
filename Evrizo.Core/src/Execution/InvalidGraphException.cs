namespace Evrizo.Core.Execution;

/// <summary>The graph has a structural defect and cannot run.</summary>
public sealed class InvalidGraphException : Exception
{
    public InvalidGraphException(string message) : base(message) { }
}
