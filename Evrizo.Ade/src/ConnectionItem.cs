/*
 * Builds a connection's status line from its status string and from how many of its models are
 * marked.
 */
namespace Evrizo.Ade;

using System.Linq;
using Evrizo.Shared.Ade;

// One connected source together with its current status line.
public sealed record ConnectionItem(ProviderConnection Connection, bool Selected) {
    /// <summary>
    /// Any other status falls through to the model check, and an empty model list also gets
    /// NoModelsSelected.
    /// </summary>
    public string Status => Connection.Status switch {
        "error" => AdeText.Get("AccessError"),
        "unverified" => AdeText.Get("UnverifiedSummary"),
        _ => Connection.Models.All(m => !m.Marked)
            ? AdeText.Get("NoModelsSelected")
            : AdeText.Format("ModelsSelectedCount", Connection.Models.Count(m => m.Marked)),
    };
}
