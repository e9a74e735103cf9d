namespace Evrizo.Cli.Output;

/// <summary>
/// One value a run left on a leaf node's port. <paramref name="Direction"/> is "output" for a
/// port the node wrote, "input" for a value that arrived at a sink.
/// </summary>
internal sealed record FlowResult(string NodeId, string TypeId, string Port, string Direction, object? Value);
