namespace Evrizo.Core.Validation;

/// <summary>
/// Diagnostic tier classification.
/// Pair-shape findings: agent can fix without reading doctrine docs.
/// Structural findings: agent MAY need doctrine context.
/// </summary>
public enum ScopeFindingTier
{
    /// <summary>
    /// PairShape is 0, so a default-initialised tier reads as PairShape. The two values map to the
    /// split described above.
    /// </summary>
    PairShape = 0,
    Structural = 1,
}
