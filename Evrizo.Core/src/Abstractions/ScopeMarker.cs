namespace Evrizo.Core.Abstractions;

/// <summary>Stamped on messages that leave an open process scope, so they can be traced to it.</summary>
public sealed record ScopeMarker(string ScopeId, int Pid, string Label);
