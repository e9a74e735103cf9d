namespace Evrizo.Core.Validation;

/// <summary>
/// Error is 0, so a default DiagnosticSeverity reads as Error.
/// </summary>
public enum DiagnosticSeverity
{
    /// <summary>Code not registered, port unknown, edge type mismatch, missing source, etc.</summary>
    Error = 0,

    /// <summary>Reserved — most legacy shapes report as Error. Reserved for future non-blocking advisories.</summary>
    Warning = 1,
}
