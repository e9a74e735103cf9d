namespace Evrizo.Shared.Ade;

/// <summary>
/// A local session's listing row.
/// </summary>
public sealed record SavedSession(string Id, string Project, string Title, DateTimeOffset? LastActivityUtc)
{
    public bool Archived { get; init; }

    public string? PreviewOutcome { get; init; }

    /// <summary>
    /// Starts as an empty string, so a row built without a preview holds no null.
    /// </summary>
    public string Preview { get; init; } = "";

    public int Score { get; init; }
}
