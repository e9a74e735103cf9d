namespace Evrizo.Core.Runs;

/// <summary>
/// One line of a run's log.
/// </summary>
/// <param name="Seq">Rises by one per line from 1, so readers can page with "lines after Seq".</param>
/// <param name="Level">info | warn | error</param>
/// <param name="NodeId">The node the line is about, when it is about one.</param>
public sealed record LogLine(long Seq, DateTimeOffset Timestamp, string Level, string? NodeId, string Message);
