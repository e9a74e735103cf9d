/*
 * Defines the stable string codes that flow diagnostics carry. Each constant's value equals its
 * own name, and the codes are grouped into general flow rules, scope structure rules and
 * entry/import errors. ScopeCodeFor turns a scope-analysis finding kind into its code, and
 * FlowValidator uses it to label each scope finding it reports.
 */
namespace Evrizo.Core.Validation;

/// <summary>
/// FlowValidator matches codes by value to decide whether to stop early, and sorts diagnostics by
/// code with ordinal comparison. Changing a constant's value therefore changes both which
/// diagnostics stop validation and the order in which they are returned.
/// </summary>
public static class DiagnosticCodes
{
    public const string Cycle = "Cycle";
    public const string MultiMessageFanOut = "MultiMessageFanOut";
    public const string LoopScope = "LoopScope";
    public const string LoopReturn = "LoopReturn";
    public const string TemplateScope = "TemplateScope";
    public const string ScatterGather = "ScatterGather";
    public const string BadTemplateRef = "BadTemplateRef";
    public const string EdgeCapacity = "EdgeCapacity";
    public const string ContractNodes = "ContractNodes";
    public const string ContractNames = "ContractNames";
    public const string ContractParams = "ContractParams";
    /// <summary>
    /// This is one of the two codes that make FlowValidator stop right after the contract checks.
    /// </summary>
    public const string ContractWiring = "ContractWiring";
    public const string ContractScope = "ContractScope";
    /// <summary>
    /// ScopeCodeFor also returns this for any ScopeFindingKind value that has no case of its own.
    /// </summary>
    public const string InvalidGraph = "InvalidGraph";

    // Scope structural error codes.
    public const string UnpairedScopeBegin = "UnpairedScopeBegin";
    /// <summary>
    /// Each scope code mirrors the ScopeFindingKind member of the same name. A new kind that gets
    /// no case in ScopeCodeFor is reported as InvalidGraph.
    /// </summary>
    public const string UnpairedScopeEnd = "UnpairedScopeEnd";
    public const string ScopeIdCollision = "ScopeIdCollision";
    public const string DuplicateScopeEnd = "DuplicateScopeEnd";
    public const string ScopeRegionNotAllOf = "ScopeRegionNotAllOf";
    public const string ScopeRegionUnguaranteedOutput = "ScopeRegionUnguaranteedOutput";
    public const string ScopeRegionEscapes = "ScopeRegionEscapes";
    public const string ScopeRegionExternalInput = "ScopeRegionExternalInput";
    public const string ScopeRegionUnsafePolicy = "ScopeRegionUnsafePolicy";
    public const string ScopeEndNotReached = "ScopeEndNotReached";
    public const string ScopeBeginInLoop = "ScopeBeginInLoop";
    public const string ScopeEndInLoop = "ScopeEndInLoop";
    public const string ScopeBeginInBranch = "ScopeBeginInBranch";
    public const string ScopeEndInBranch = "ScopeEndInBranch";
    public const string ScopeBoundaryCrossesLoop = "ScopeBoundaryCrossesLoop";
    public const string ScopeImproperNesting = "ScopeImproperNesting";

    /// <summary>
    /// Maps a <see cref="ScopeFindingKind"/> to its stable diagnostic code. Values outside the
    /// known kinds fall back to <c>InvalidGraph</c>.
    /// </summary>
    public static string ScopeCodeFor(ScopeFindingKind kind) => kind switch
    {
        ScopeFindingKind.UnpairedScopeBegin => UnpairedScopeBegin,
        ScopeFindingKind.UnpairedScopeEnd => UnpairedScopeEnd,
        ScopeFindingKind.ScopeIdCollision => ScopeIdCollision,
        ScopeFindingKind.DuplicateScopeEnd => DuplicateScopeEnd,
        ScopeFindingKind.ScopeRegionNotAllOf => ScopeRegionNotAllOf,
        ScopeFindingKind.ScopeRegionUnguaranteedOutput => ScopeRegionUnguaranteedOutput,
        ScopeFindingKind.ScopeRegionEscapes => ScopeRegionEscapes,
        ScopeFindingKind.ScopeRegionExternalInput => ScopeRegionExternalInput,
        ScopeFindingKind.ScopeRegionUnsafePolicy => ScopeRegionUnsafePolicy,
        ScopeFindingKind.ScopeEndNotReached => ScopeEndNotReached,
        ScopeFindingKind.ScopeBeginInLoop => ScopeBeginInLoop,
        ScopeFindingKind.ScopeEndInLoop => ScopeEndInLoop,
        ScopeFindingKind.ScopeBeginInBranch => ScopeBeginInBranch,
        ScopeFindingKind.ScopeEndInBranch => ScopeEndInBranch,
        ScopeFindingKind.ScopeBoundaryCrossesLoop => ScopeBoundaryCrossesLoop,
        ScopeFindingKind.ScopeImproperNesting => ScopeImproperNesting,
        _ => InvalidGraph,
    };

    // Entry/import error codes.
    public const string LoadError = "LoadError";
    public const string MissingRequiredParam = "MissingRequiredParam";
    public const string UnconnectedRequiredInput = "UnconnectedRequiredInput";
    public const string UnresolvableCredentialRef = "UnresolvableCredentialRef";
    /// <summary>
    /// Along with ContractWiring, this is one of the two codes that end validation before the loop
    /// and scope passes run.
    /// </summary>
    public const string UnknownTypeId = "UnknownTypeId";
    public const string DuplicateId = "DuplicateId";
    public const string PortTypeMismatch = "PortTypeMismatch";
}
