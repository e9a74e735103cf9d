namespace Evrizo.Ade;

using Evrizo.Shared.Ade;

// One connected model, together with whether it is the default and
// whether the Set default action applies to it.
public sealed record ModelItem(ProviderModel Model, string Connection, bool IsDefault) {
    /// <summary>
    /// Only marked models that are not already the default can offer Set default.
    /// </summary>
    public bool OfferDefault => Model.Marked && !IsDefault;
}
