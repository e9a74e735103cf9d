namespace Evrizo.Core.Graph;

/// <summary>Run-local number of one connection's message queue.</summary>
public readonly record struct EdgeId(int Value);
