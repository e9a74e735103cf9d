/*
 * Immutable snapshot of one project's coordinator state: Project and Enabled are required, and
 * every other value is an optional init property.
 */
namespace Evrizo.Shared.Ade;

public sealed record CoordinatorView(string Project, bool Enabled)
{
    public string? SessionId { get; init; }
    /// <summary>
    /// Text properties default to an empty string rather than null, while the session id and
    /// check-in times stay nullable when unset.
    /// </summary>
    public string CheckInSpec { get; init; } = "";
    public DateTimeOffset? NextCheckInUtc { get; init; }
    public DateTimeOffset? LastCheckInUtc { get; init; }
    public int PendingInboxCount { get; init; }
    public string Instructions { get; init; } = "";
    public string Memory { get; init; } = "";
    public string MemoryPath { get; init; } = "";
    public bool AutomationPaused { get; init; }
}
