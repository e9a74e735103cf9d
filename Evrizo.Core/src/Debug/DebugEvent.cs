namespace Evrizo.Core.Debug;

/// <summary>Base of the events a debugger publishes on <see cref="IDebugController.DebugEvents"/>.</summary>
public abstract record DebugEvent;

/// <summary>The run paused before <paramref name="NodeId"/>; <paramref name="Inputs"/> are the
/// payloads waiting on its inputs.</summary>
public sealed record BreakpointHit(string NodeId, IReadOnlyDictionary<string, object?> Inputs) : DebugEvent;

/// <summary>The run continued from the node it was paused at.</summary>
public sealed record Resumed(string NodeId) : DebugEvent;

/// <summary>The run continued from the node it was paused at and will pause again before the
/// next activation.</summary>
public sealed record Stepped(string NodeId) : DebugEvent;

/// <summary>The debugged run was aborted.</summary>
public sealed record Aborted : DebugEvent;
