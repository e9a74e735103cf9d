namespace Evrizo.Core.Validation;

/// <summary>
/// Phase 74 Phase 28 — diagnostic tier classification (ADR-0001 Theme 05 alignment).
/// Pair-shape findings are T4 narrow-waist: agent can fix without reading doctrine docs.
/// Structural findings are T5 0.5-reaction: agent MAY need doctrine context.
///
/// Refs: architecture.md#adr-0001-production-error-taxonomy-for-graphnode-scope-pairs
/// </summary>
public enum ScopeFindingTier
{
    /// <summary>
    /// PairShape is 0, so a default-initialised tier reads as PairShape. The two values map to the
    /// T4 and T5 split described above.
    /// </summary>
    PairShape = 0,
    Structural = 1,
}
