namespace Evrizo.Cli.Output;

/// <summary>
/// The <c>run</c> command's JSON result. Legacy flows fill <paramref name="Results"/>, artifact
/// flows <paramref name="Result"/>. Callers that run a flow as a subprocess read
/// <c>error</c> and <c>failedNodeId</c> from it, so those names stay.
/// </summary>
internal sealed record RunResultDto(
    string Status,
    long ElapsedMs,
    string? FailedNodeId,
    string? Error,
    IReadOnlyList<ResultItemDto>? Results,
    object? Result);

/// <summary>One leaf value of a legacy run; <paramref name="Direction"/> is "input" or "output".</summary>
internal sealed record ResultItemDto(string NodeId, string TypeId, string Port, string Direction, object? Value);
