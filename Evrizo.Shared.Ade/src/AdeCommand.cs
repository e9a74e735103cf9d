/*
 * Carries one request as an immutable record: Project and Action are required, and every other
 * property is an optional init-only setting that a given action may use, such as session text,
 * model choice, provider credentials, paging or flow-run details. System.Text.Json attributes on
 * several properties leave them out of the serialized payload while they hold null or their type's
 * default, so those flags stay absent unless set.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evrizo.Shared.Ade;

/// <summary>
/// A command sent to Ade.
/// </summary>
public sealed record AdeCommand(
    string Project,
    string Action)
{
    /// <summary>
    /// Defaults to an empty array rather than null, so it is serialized as [] unless a caller
    /// explicitly sets it to null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DraftAttachment[] Attachments { get; init; } = Array.Empty<DraftAttachment>();

    public string? LogLevel { get; init; }

    public string? Session { get; init; }

    public string? Text { get; init; }

    public string? Key { get; init; }

    public ModelChoice? Choice { get; init; }

    public ProviderAccess? Access { get; init; }

    public string? Secret { get; init; }

    public string? Connection { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool AllProjects { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Marked { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Context { get; init; }

    public long? AccessVersion { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Offset { get; init; }

    /// <summary>
    /// The default 50 is not the int default, so it is always written; an explicit 0 is omitted
    /// instead, and deserializing that payload into this record then gives 50 rather than 0.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Limit { get; init; } = 50;

    public string? FlowPath { get; init; }

    public string? RunId { get; init; }

    public string? NodeId { get; init; }

    public Dictionary<string, string>? Inputs { get; init; }

    public Dictionary<string, string>? Variables { get; init; }

    public string[]? Breakpoints { get; init; }

    public string? TriggerSource { get; init; }

    public string? TriggerId { get; init; }

    public FlowTriggerView? Trigger { get; init; }

    public string? WatchPolicy { get; init; }

    public CoordinatorView? CoordinatorConfig { get; init; }

    public bool? Enabled { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Wait { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool FromCoordinator { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool NotifyCoordinator { get; init; }

    public string? Title { get; init; }
}
