/*
 * Immutable record for one inbox entry, with its payload kept as raw JSON text.
 */
namespace Evrizo.Shared.Ade;

public sealed record CoordinatorInboxItem(
    long Id,
    string Project,
    string Kind,
    string PayloadJson,
    DateTimeOffset CreatedUtc);
