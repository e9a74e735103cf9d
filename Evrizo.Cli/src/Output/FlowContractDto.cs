/*
 * Records that describe flows for CLI output. A contract adds outputs plus optional steps,
 * variables and run text to the summary fields.
 */
namespace Evrizo.Cli.Output;

/// <summary>The full contract of one flow.</summary>
internal sealed record FlowContractDto(
    string Path,
    string Name,
    string? Description,
    IReadOnlyList<FlowVarDto> Inputs,
    IReadOnlyList<FlowVarDto> Outputs
)
{
    public IReadOnlyList<string>? Steps { get; init; }

    public IReadOnlyList<string>? Variables { get; init; }

    public string? Run { get; init; }
}
