/*
 * Holds the mutable display state of one session as a record keyed by its positional Id and
 * Project, with every other property settable after construction. Both collections start empty and
 * State starts as "idle", so code reading a fresh view needs no null checks on those members.
 */
namespace Evrizo.Shared.Ade;

/// A session as rendered: model, state, context gauge, cost and pending prompts.
public sealed record SessionView(string Id, string Project)
{
    /// <summary>
    /// Starts as a shared empty array rather than null.
    /// </summary>
    public SessionTask[] BackgroundTasks { get; set; } = Array.Empty<SessionTask>();
    public string? CurrentTask { get; set; }
    public DateTimeOffset? LastActivityUtc { get; set; }
    public DateTimeOffset? LastStepUtc { get; set; }
    public DateTimeOffset? LastMessageUtc { get; set; }
    public string? AgentId { get; set; }
    public string? FlowPath { get; set; }
    public string? Role { get; set; }
    public bool ManagedByCoordinator { get; set; }
    public bool ArchiveTransferPending { get; set; }
    public bool Archived { get; set; }
    public bool HasHistory { get; set; }
    public bool NeedsReplay { get; set; }
    public bool UnknownCost { get; set; }
    /// <summary>
    /// The default comes from AdeText.Get, evaluated once for each new instance.
    /// </summary>
    public string Title { get; set; } = AdeText.Get("Session");
    public ModelChoice? Choice { get; set; }
    public ModelChoice? Next { get; set; }
    public string State { get; set; } = "idle";
    public string? Error { get; set; }
    public string? FailedConnection { get; set; }
    public long FailedVersion { get; set; }
    public PendingMessage? RetryMessage { get; set; }
    public int? FailedRow { get; set; }
    public bool AllowAlways { get; set; }
    public int Count { get; set; }
    public long FeedRevision { get; set; }
    public int ContextUsed { get; set; }
    public long ObservedInputEstimate { get; set; }
    public int ContextSize { get; set; }
    public decimal? Cost { get; set; }
    public Permission? Question { get; set; }
    public Attention? Finished { get; set; }
    /// <summary>
    /// Record equality compares this list by reference, so two views holding separate but identical
    /// lists are unequal.
    /// </summary>
    public List<PendingMessage> Pending { get; set; } = new();

}
