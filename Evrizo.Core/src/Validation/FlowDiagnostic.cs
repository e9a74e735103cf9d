namespace Evrizo.Core.Validation;

/// <summary>
/// One validation finding.
/// </summary>
/// <param name="Code">A <see cref="DiagnosticCodes"/> value.</param>
/// <param name="NodeId">The node the finding is about, when it is about one.</param>
/// <param name="Port">The port on that node, when the finding names one.</param>
/// <param name="Detail">What is wrong, in words.</param>
public sealed record FlowDiagnostic(
    DiagnosticSeverity Severity, string Code, string? NodeId = null, string? Port = null, string Detail = "")
{
    public string Message => Detail;
}
