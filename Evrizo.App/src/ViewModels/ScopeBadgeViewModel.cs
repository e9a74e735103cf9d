/*
 * Labels a scope with a role glyph followed by its id minus any leading "scope_". For example, an
 * opener for "scope_7" displays "⟦7".
 */
namespace Evrizo.App.ViewModels;

public sealed class ScopeBadgeViewModel
{
    public ScopeBadgeViewModel(string scopeId, ScopeBadgeRole role)
    {
        ScopeId = scopeId;
        Role = role;
    }

    public string ScopeId { get; }
    public ScopeBadgeRole Role { get; }

    public string Glyph => Role switch
    {
        ScopeBadgeRole.Opener => "⟦",
        ScopeBadgeRole.Closer => "⟧",
        _ => "●",
    };

    public string ShortId =>
        ScopeId.StartsWith("scope_", StringComparison.Ordinal)
            ? ScopeId["scope_".Length..]
            : ScopeId;

    public string Display => Glyph + ShortId;
}
