namespace Evrizo.Core.Abstractions;

/// <summary>How an agent run ended.</summary>
/// <param name="Text">The final answer.</param>
/// <param name="StepsTruncated">More steps happened than <paramref name="Steps"/> records.</param>
/// <param name="CancelledByHost">The run's own time limit ended it.</param>
/// <param name="LoopLimitReached">The todo loop stopped at its iteration cap.</param>
/// <param name="ApprovalPending">The run stopped waiting for a tool approval.</param>
public sealed record AgentResult(
    string? Text,
    IReadOnlyList<AgentStep> Steps,
    bool StepsTruncated,
    AgentTokenUsage? Usage,
    string? FinishReason,
    bool CancelledByHost = false,
    bool LoopLimitReached = false,
    bool ApprovalPending = false);

/// <summary>One tool call or tool result during a run.</summary>
public sealed record AgentStep(string Kind, string Name, string? Detail, bool Failed);

public sealed record AgentTokenUsage(long? InputTokens, long? OutputTokens, long? TotalTokens);
