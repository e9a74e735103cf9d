namespace Evrizo.Shared.Ade;

/// <summary>Current node status for a subscribed flow run.</summary>
public sealed record FlowNodeSnapshot(
  string NodeId, string Status, long? ElapsedMs = null, string? Error = null);
