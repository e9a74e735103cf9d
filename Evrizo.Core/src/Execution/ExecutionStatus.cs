namespace Evrizo.Core.Execution;

/// <summary>How a run ended.</summary>
public enum ExecutionStatus
{
    Success,
    Failed,
}
