// Stands in for the endpoint rules of the ADE's agent program evrizo-code (library Evrizo.Code),
// which is not available here.
namespace Evrizo.Code;

/// <summary>The root address of a model API, and whether reaching it needs the user's consent.</summary>
public static class ModelEndpoint
{
    /// <summary>
    /// The address as an absolute http(s) root ending in "/": no user name, query or fragment.
    /// Plain http is refused unless <paramref name="allowHttp"/> is set.
    /// </summary>
    /// <exception cref="ArgumentException">The address is not such a root.</exception>
    public static Uri Root(string address, bool allowHttp)
    {
        if (!Uri.TryCreate(address.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps && !(allowHttp && uri.Scheme == Uri.UriSchemeHttp)
            || uri.Host.Length == 0 || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            throw new ArgumentException($"'{address}' is not a usable API address.", nameof(address));
        return uri.AbsolutePath.EndsWith('/') ? uri : new Uri(uri.AbsoluteUri + "/");
    }

    /// <summary>Plain http leaves the machine only with consent; loopback stays on it.</summary>
    public static bool NeedsConsent(Uri root) => root.Scheme == Uri.UriSchemeHttp && !root.IsLoopback;
}
