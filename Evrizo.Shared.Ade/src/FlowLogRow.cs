namespace Evrizo.Shared.Ade;

/// <summary>
/// One log line of a flow run; Seq numbers the lines of a run from 1 and NodeId is null for lines
/// about the run as a whole.
/// </summary>
public sealed record FlowLogRow(long Seq, DateTimeOffset Timestamp, string Level, string? NodeId, string Message);
