using Evrizo.Core.Validation;

namespace Evrizo.Core.Execution;

/// <summary>Where graph checks report: fail fast for the engine, collect for the validator.</summary>
internal interface IDiagnosticSink
{
    void Cycle();

    void Invalid(string code, string message, string? node = null, string? port = null);
}

/// <summary>Engine mode: the first defect throws.</summary>
internal sealed class ThrowingSink : IDiagnosticSink
{
    public void Cycle() =>
        throw new GraphCycleException("The graph has a cycle that does not pass through a back-edge input.");

    public void Invalid(string code, string message, string? node = null, string? port = null) =>
        throw new InvalidGraphException(message);
}

/// <summary>Validator mode: every defect becomes an error diagnostic.</summary>
internal sealed class CollectingSink : IDiagnosticSink
{
    private readonly List<FlowDiagnostic> _diagnostics = new();

    public IReadOnlyList<FlowDiagnostic> Diagnostics => _diagnostics;

    public void Cycle() =>
        _diagnostics.Add(new FlowDiagnostic(DiagnosticSeverity.Error, DiagnosticCodes.Cycle,
            Detail: "The graph has a cycle that does not pass through a back-edge input."));

    public void Invalid(string code, string message, string? node = null, string? port = null) =>
        _diagnostics.Add(new FlowDiagnostic(DiagnosticSeverity.Error, code, node, port, message));
}
