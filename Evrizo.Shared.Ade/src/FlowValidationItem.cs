namespace Evrizo.Shared.Ade;

/// <summary>
/// One finding of flow validation; Severity is the lower-case severity name, and NodeId and Port
/// are null when the finding belongs to no node or port.
/// </summary>
public sealed record FlowValidationItem(string Severity, string Code, string? NodeId, string? Port, string Message);
