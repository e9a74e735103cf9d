namespace Evrizo.Shared.Ade;

/// <summary>One message the operator has typed, waiting to send, plus any
/// attachments. Lives right above the composer, the same place the Peek
/// sheet treats this as part of the main chat surface.</summary>
public sealed record PendingMessage(string Key, string Text)
{
    /// <summary>
    /// Defaults to an empty array rather than null, so Preview can enumerate it without a null
    /// check unless a caller explicitly sets null.
    /// </summary>
    public QueuedAttachment[] Attachments { get; init; } = [];
    /// <summary>
    /// Preview joins the text with each attachment name in brackets, separated by single spaces,
    /// then trims. Text "fix this" with files a.png and b.log gives "fix this [a.png] [b.log]";
    /// empty text with one file gives "[a.png]" because the leading space is trimmed.
    /// </summary>
    public string Preview => string.Join(" ", new[] { Text }
        .Concat(Attachments.Select(file => $"[{file.Name}]"))).Trim();

    /// <summary>The tail of a message that was too large for one ADWP/1 frame
    /// to carry in one piece, held back until the daemon reports the session
    /// settled before it is sent as the next turn.</summary>
    public bool IsContinuation { get; init; }

    /// <summary>The original message this chunk belongs to (or continues),
    /// when the client knows its row id; chunk tombstones for an earlier
    /// unseen connection are matched by prefix rather than by this id.</summary>
    public string? SourceMessageId { get; init; }

    /// <summary>True when this pending row is only a marker that its matching
    /// operator message is already visible in the bounded transcript snapshot.
    /// It must not be typed again as a new prompt.</summary>
    public bool AlreadyInFeed { get; init; }
}

/// <summary>A tool permission the agent is waiting on — one option, one row.
/// Answered with a digit alone, the same in every agent, because the TUIs all
/// number from 1 and only read a single keystroke.</summary>
public sealed record Permission(string Id, string Command, string Directory, string Description, int Row);

/// <summary>
/// A session the daemon thinks is owed the operator's attention — the same
/// judgment as the desktop's header dot: an agent running on its own for over
/// a minute whose transcript has since gone quiet. Only a name the daemon can
/// disprove, since asking wrongly is what makes this alert worthless.
/// <para>
/// FlowPath, NodeId and IsCoordinator say whether a flow run is what owes the
/// operator: the daemon lists every needful flow's fresh running node
/// alongside every agent's session, and the two lists never match on project.
/// A session stepping a plan flow's needful coordinator node is that stuck
/// flow's own work, so every client raises one alert for it, named by the
/// flow, not by the display name of whatever session happens to be stepping.
/// </para>
/// </summary>
public sealed record Attention(
    string Project,
    string? Session,
    int Row,
    string Reason
)
{
    /// <summary>
    /// All three default to null or false, which is the ordinary session case. A flow alert sets
    /// them, and the record's value equality then compares them along with the positional fields.
    /// </summary>
    public string? FlowPath { get; init; }
    public string? NodeId { get; init; }
    public bool IsCoordinator { get; init; }
}

/// <summary>A logical session's durable launch task: one agent, one turn. Each
/// entry is the operator's own row id and the entered text, compared by id as
/// well at resend time, so neither two messages typed the same nor redelivery
/// of one just sent can ever be mistaken for the other.</summary>
public sealed record SessionTask(string Id, string Command);
