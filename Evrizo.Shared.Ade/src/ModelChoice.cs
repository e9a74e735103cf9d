namespace Evrizo.Shared.Ade;

/// <summary>
/// A model picked on one provider connection. Provider is the connection's display name, Connection
/// its id; a null Effort leaves the reasoning effort to the model's default.
/// </summary>
public sealed record ModelChoice(string Provider, string Model, string Connection)
{
    public string? Effort { get; init; }

    /// <summary>
    /// Label of the effort item that clears Effort, so the model's own default applies.
    /// </summary>
    public static string DefaultEffortLabel => AdeText.Get("DefaultEffort");

    /// <summary>
    /// Message given when a model is needed but none is chosen.
    /// </summary>
    public static string SelectionHint => AdeText.Get("SelectAModel");
}
