namespace Evrizo.Shared.Ade;

/// <summary>
/// What one node of a flow run produced: its standard output and error, its port values and its
/// error, if it failed.
/// </summary>
public sealed record FlowNodeOutputReply(
    string NodeId,
    string Stdout,
    string Stderr,
    FlowPortSnapshot[] Ports,
    string? Error);

/// <summary>The value last seen on one port of a node, formatted as text.</summary>
public sealed record FlowPortSnapshot(string NodeId, string Port, string Value);
