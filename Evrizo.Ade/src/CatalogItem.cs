namespace Evrizo.Ade;

using Evrizo.Shared.Ade;

// One catalog entry: a selectable provider kind and its label.
public sealed record CatalogItem(ProviderKind Kind, string Label);
