namespace Evrizo.Ade;

// A titled group of catalog entries, as the dialog lists them.
public sealed record CatalogGroup(string Title, CatalogItem[] Items) {
    // Render order of the dialog's groups; not shown to the user.
    internal int Order { get; init; }
}
