namespace Evrizo.Core.Abstractions;

/// <summary>Outcome of one node activation.</summary>
public enum NodeStatus
{
    Success,
    Failed,
}
