/*
 * Immutable session summary, where identity, state and coordinator ownership are positional and
 * error, reply and activity details are optional init properties.
 */
namespace Evrizo.Shared.Ade;

public sealed record ManagedSessionInfo(
    string Id,
    string Title,
    string State,
    bool ManagedByCoordinator)
{
    public string? Error { get; init; }
    public string? LastReply { get; init; }
    public int MessageCount { get; init; }
    public DateTimeOffset? LastActivityUtc { get; init; }
}
