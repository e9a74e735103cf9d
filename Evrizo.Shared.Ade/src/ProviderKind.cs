/*
 * Immutable description of a preset's provider shape: only Preset and Kind are required, and every
 * other property stays null or false unless set in an object initializer.
 */
namespace Evrizo.Shared.Ade;

// A preset's provider shape: its kind and the fields it supports.
public sealed record ProviderKind(string Preset, string Kind)
{
    /// <summary>
    /// Init-only, so changing a shape means building a new record, for example with a
    /// with-expression.
    /// </summary>
    public string? Address { get; init; }
    public bool ParameterIsAddress { get; init; }
    public string? AlternateParameterVariable { get; init; }
    public string? ParameterDefault { get; init; }
    public string? ParameterLabel { get; init; }
    public string? ParameterVariable { get; init; }
    public string? DefaultModel { get; init; }
    public string? KeyVariable { get; init; }
    public string? Found { get; init; }
    public string? AlternateKeyVariable { get; init; }
    public string? EnvironmentKey { get; init; }
}
