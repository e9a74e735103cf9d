namespace Evrizo.Core.Validation;

/// <summary>
/// Reserved data keys for graph-scope-pair semantics.
///
/// Two roles:
///   1. <b>Scope-begin marker</b> — nodes with key <c>scopeId</c> present ARE scope-begin.
///      The value is the unique scopeId. Pairs with a node carrying
///      <c>closesScope=true</c> + matching <c>scopeId</c>.
///   2. <b>Scope-end marker</b> — nodes with key <c>closesScope</c>=<c>true</c> ARE scope-end.
///      Pairs with a begin node carrying matching <c>scopeId</c>.
///
/// Authoring constraints (enforced by validator):
///   - Nodes carrying <c>scopeId</c> MUST declare AllOf join strategy (enforced in <see cref="GraphScopePairRule"/>).
///   - Same scopeId may not be carried by two scope-begin nodes (collision → error).
///   - Each scopeId must have exactly one matching scope-end (orphan/dup → error).
/// </summary>
public static class ScopeKeys
{
    /// <summary>Marks a node as scope-begin; value is the unique scopeId.</summary>
    public const string ScopeId = "scopeId";

    /// <summary>Marks a node as scope-end (value = true).</summary>
    public const string ClosesScope = "closesScope";
}
