/*
 * Records describe each provider connection and the whole set of them, and resolve a model choice
 * against a connection's marked models; a static helper turns round-end reason codes into text
 * looked up by key. ProviderState.FindOffer is the single lookup that Offers builds on.
 */
using System.Text.Json.Serialization;

namespace Evrizo.Shared.Ade;

public sealed record ProviderConnection(
    string Id,
    ProviderAccess Access)
{
    public ProviderModel[] Models { get; init; } = Array.Empty<ProviderModel>();
    public ProviderQuota Quota { get; init; } = default!;
    public int? ListedCount { get; init; }
    public string Status { get; init; } = "unverified";
    public string KeySlot { get; init; } = default!;
    public long AccessVersion { get; init; }

    public ModelChoice Choice(string model) =>
        new(Access.Name, model, Id);

    /// <summary>
    /// Starts from the string overload's choice (access name, model id, connection id), then copies
    /// it with Effort set to whatever the model resolves for the requested effort.
    /// </summary>
    public ModelChoice Choice(ProviderModel model, string effort) =>
        Choice(model.Id) with
        {
            Effort = model.ResolveEffort(effort),
        };
}

public sealed record ProviderState
{
    public long Revision { get; init; }
    public ProviderConnection[] Connections { get; init; } = Array.Empty<ProviderConnection>();
    public ModelChoice Default { get; init; } = default!;

    /// <summary>
    /// Ids are compared exactly, and the first match wins if ids repeat; returns null when none
    /// match.
    /// </summary>
    public ProviderConnection? Find(string id) =>
        Connections.FirstOrDefault(c => c.Id == id);

    public (ProviderConnection Connection, ProviderModel Model)? FindOffer(ModelChoice? choice)
    {
        if (choice is null) return null;
        var connection = Find(choice.Connection);
        if (connection is null) return null;
        // An unmarked model with the chosen id counts as not offered, just like a missing one.
        var model = connection.Models.FirstOrDefault(m => m.Marked && m.Id == choice.Model);
        return model is null ? null : (connection, model);
    }

    /// <summary>
    /// Whether the choice names a marked model of a known connection.
    /// </summary>
    public bool Offers(ModelChoice? choice) => FindOffer(choice) is not null;
}

public sealed class UnavailableModelException : ArgumentException
{
    public UnavailableModelException(string message) : base(message) { }

    /// <summary>
    /// Expression-bodied, so the text is fetched again on every read.
    /// </summary>
    public static string Unavailable => AdeText.Get("ModelUnavailable");
}

public static class RoundStatus
{
    /// <summary>
    /// Any code not listed, including null, maps to the UnknownStatus text.
    /// </summary>
    public static string Label(string? reason) => reason switch
    {
        "end_turn" => AdeText.Get("ReplyReceived"),
        "max_turn_requests" => AdeText.Get("TurnLimitReached"),
        "max_tokens" => AdeText.Get("ContextLimitReached"),
        "cancelled" => AdeText.Get("Cancelled"),
        "error" => AdeText.Get("Error"),
        "permission" => AdeText.Get("PermissionRequired"),
        "flow_paused" => AdeText.Get("FlowPaused"),
        "flow_failed" => AdeText.Get("FlowFailed"),
        "flow_finished" => AdeText.Get("FlowFinished"),
        _ => AdeText.Get("UnknownStatus"),
    };
}
