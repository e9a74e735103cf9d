namespace Evrizo.Shared.Ade;

/// <summary>A file picked for a prompt that is not sent yet, with its bytes.</summary>
public sealed record DraftAttachment(string Name, byte[] Data);

/// <summary>
/// A file of a queued prompt, stored once in the session under Hash, the upper-case hex SHA-256 of
/// its bytes.
/// </summary>
public sealed record QueuedAttachment(string Name, string Hash);
