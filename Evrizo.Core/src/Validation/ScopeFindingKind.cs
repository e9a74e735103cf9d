namespace Evrizo.Core.Validation;

/// <summary>
/// Scope-pairing analysis
/// findings. Distinct from format-family <c>FlowDiagnosticCode.GraphScopePair*</c>
/// which fires on paired-code JSON safety (orphan closesScope / capability
/// missing). Scope-pair analysis is data-flow + lexical, doc-flagged
/// to be promoted to <c>GraphScopePair*</c> shared codes once the
/// analysis has stability across a release cycle.
///
/// Tier alignment:
///   - Pair-shape findings (agent can fix without reading
///     doctrine): UnpairedScopeBegin, UnpairedScopeEnd, ScopeIdCollision,
///     DuplicateScopeEnd
///   - Structural findings (agent MAY need doctrine context):
///     ScopeRegionNotAllOf, ScopeRegionUnguaranteedOutput, ScopeRegionEscapes,
///     ScopeRegionExternalInput, ScopeRegionUnsafePolicy, ScopeEndNotReached
/// </summary>
public enum ScopeFindingKind
{
    /// <summary>Scope-begin node (carries scopeId) with no matching end.</summary>
    UnpairedScopeBegin = 0,

    /// <summary>Scope-end node (closesScope=true) with no paired begin.</summary>
    UnpairedScopeEnd = 1,

    /// <summary>Two scope-begin nodes share scopeId.</summary>
    ScopeIdCollision = 2,

    /// <summary>Two scope-end nodes reference the same scopeId. Error.</summary>
    DuplicateScopeEnd = 3,

    /// <summary>Region contains non-AllOf member nodes (scope is AllOf-only).</summary>
    ScopeRegionNotAllOf = 4,

    /// <summary>Region contains an AllOf member whose outputs do not flow into scope-end's closed-input set.</summary>
    ScopeRegionUnguaranteedOutput = 5,

    /// <summary>Region has an AllOf member with an outgoing edge that escapes the region (target outside, not back to end).</summary>
    ScopeRegionEscapes = 6,

    /// <summary>Region has an AllOf member with an incoming edge from outside the region.</summary>
    ScopeRegionExternalInput = 7,

    /// <summary>Region has a member with a missing/incompatible retryPolicy.</summary>
    ScopeRegionUnsafePolicy = 8,

    /// <summary>Public semantic finding for GraphScopePairClosesMissing when scope-end consumers returns 0.</summary>
    ScopeEndNotReached = 9,

    /// <summary>scope-begin node sits inside a YF iterate/loop body. Source-level prohibitive: producing scopeId per-iteration + the close-on-disposition wave-not-consumed gate compose poorly. WireError on begin and end.</summary>
    ScopeBeginInLoop = 10,

    /// <summary>scope-end node sits inside a YF iterate/loop body. Same prohibitive as ScopeBeginInLoop; error fires on the closure node.</summary>
    ScopeEndInLoop = 11,

    /// <summary>scope-begin node is downstream of a YF If node whose predicate is non-constant (data-dependent). Begin may not execute on every path; WaveDrainPolicy semantics for exactly-once disposition are not guaranteed.</summary>
    ScopeBeginInBranch = 12,

    /// <summary>scope-end node is downstream of a YF If non-constant predicate. Same as ScopeBeginInBranch but at the closure node.</summary>
    ScopeEndInBranch = 13,

    /// <summary>scope region may not cross a loop-back-edge boundary. Data-flow check: AllOf member is reachable from both inside AND outside the loop region (cross-iteration dataflow).</summary>
    ScopeBoundaryCrossesLoop = 14,

    /// <summary>scope-end closes a begin from a different dominating branch context (improper Ferrante-style nesting). Fires when two scope-pairs have interleaved member sets, or when scope-end's predecessor frontier includes nodes unreachable from scope-begin via the AllOf-edge subgraph.</summary>
    ScopeImproperNesting = 15,
}
