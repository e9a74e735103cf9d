namespace Evrizo.Shared.Ade;

/// <summary>
/// One row of a session's transcript: a user prompt, an agent reply, a tool call, a model or effort
/// change, a permission question or the end of a round. The feed stores each row as JSON and its
/// queries read Kind, Text, Output, Status and Timestamp by these names.
/// </summary>
public sealed record FeedRow(string Kind, string Text)
{
    /// <summary>
    /// Position in the feed; the feed assigns it when the row is appended.
    /// </summary>
    public int Index { get; init; }
    /// <summary>
    /// Message id of a user row, matched against the prompt identity of a queued message.
    /// </summary>
    public string? Key { get; init; }
    /// <summary>
    /// A tool call's progress, the stop reason of an end row or the outcome of a permission row.
    /// </summary>
    public string? Status { get; init; }
    public string? Output { get; init; }
    public DateTimeOffset? Timestamp { get; init; }
    /// <summary>
    /// Null when the row itself carries no image markers, so they may still be looked up elsewhere.
    /// </summary>
    public FeedImage[]? Images { get; init; }
    /// <summary>
    /// Set on an end row whose round the provider refused, naming the connection to repair.
    /// </summary>
    public string? FailedConnection { get; init; }
    public string? FailedProvider { get; init; }
}

/// <summary>Kinds of feed rows the code tests for.</summary>
public static class FeedKind
{
    public const string End = "end";
}

/// <summary>
/// An image sent with a prompt: its file name, the upper-case hex SHA-256 of its bytes, and the
/// offset in the prompt text where its "[Name]" marker stands.
/// </summary>
public sealed record FeedImage(string Name, string Id, int Offset);
