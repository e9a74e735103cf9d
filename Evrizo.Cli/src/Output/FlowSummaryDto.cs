namespace Evrizo.Cli.Output;

/// <summary>One listed flow.</summary>
internal sealed record FlowSummaryDto(
    string Path,
    string Name,
    string? Description,
    IReadOnlyList<FlowVarDto> Inputs,
    string? Error = null
);
