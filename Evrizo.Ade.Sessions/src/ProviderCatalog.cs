/*
 * Builds connection kinds from ProviderPreset.All plus a final "custom" kind, checks API addresses
 * and finds a kind by its preset name. Kinds is recomputed on every access, so each Kind call
 * rebuilds the whole array.
 */
using Evrizo.Code;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade.Sessions;

public static class ProviderCatalog
{
    /// <summary>
    /// The mode is chosen in this order: login before local, then key or keyparam depending on
    /// ParameterVariable; Address is only kept for local presets.
    /// </summary>
    public static ProviderKind[] Kinds => ProviderPreset.All.Select(p => new ProviderKind(p.Name, p.UsesLogin ? "login" : p.Local ? "local" : p.ParameterVariable == null ? "key" : "keyparam")
        {
            Address = p.Local ? p.BaseUrl : null,
            KeyVariable = p.ApiKeyVariable,
            AlternateKeyVariable = p.AlternateKeyVariable,
            AlternateParameterVariable = p.AlternateParameterVariable,
            ParameterLabel = p.ParameterLabelKey is string label ? AdeText.Get(label) : null,
            ParameterVariable = p.ParameterVariable,
            DefaultModel = p.DefaultModel,
            ParameterIsAddress = p.ParameterIsAddress
        }).Append(new ProviderKind("custom", "custom")).ToArray();

    public static void ValidateAddress(string? address, bool allowHttp)
    {
        Uri root;
        // A null address is treated as empty, and the endpoint's ArgumentException is replaced by
        // the localized invalid-address message.
        try { root = ModelEndpoint.Root(address ?? "", true); }
        catch (ArgumentException)
        {
            throw new ArgumentException(AdeText.Get("InvalidApiAddress"));
        }
        // A root that needs consent, such as plain HTTP, is refused unless allowHttp is set.
        if (!allowHttp && ModelEndpoint.NeedsConsent(root)) throw new ArgumentException(AdeText.Get("HttpConsentRequired"));
    }

    public static ProviderKind Kind(string preset) =>
        Kinds.FirstOrDefault(p => p.Preset == preset)
        ?? throw new ArgumentException(AdeText.Get("UnknownConnectionType"));
}
