/*
 * Immutable record of one event's node, status, optional elapsed milliseconds and error.
 */
namespace Evrizo.Cli.Output;

internal sealed record ServeEventDto(string Event, string NodeId, string Status, long? ElapsedMs, string? Error);
