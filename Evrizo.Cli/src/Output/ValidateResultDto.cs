namespace Evrizo.Cli.Output;

/// <summary>
/// The <c>validate</c> command's JSON result; <paramref name="Nodes"/> and
/// <paramref name="Connections"/> are null when the file could not be loaded.
/// </summary>
internal sealed record ValidateResultDto(
    bool Valid,
    int? Nodes,
    int? Connections,
    string? LoadError,
    IReadOnlyList<DiagnosticDto> Diagnostics);

/// <summary>One finding; <paramref name="Severity"/> is "error" or "warning".</summary>
internal sealed record DiagnosticDto(string Severity, string Code, string? NodeId, string? Port, string Message);
