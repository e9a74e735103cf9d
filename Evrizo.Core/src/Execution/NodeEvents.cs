using Evrizo.Core.Abstractions;

namespace Evrizo.Core.Execution;

/// <summary>A node's activation started.</summary>
public sealed record NodeStarted(string NodeId) : ExecutionEvent;

/// <summary>A node's activation finished and its outputs were committed.</summary>
public sealed record NodeCompleted(string NodeId, NodeResult Result, long ElapsedMs) : ExecutionEvent;

/// <summary>A node's activation failed; <paramref name="Error"/> is the node's or the engine's message.</summary>
public sealed record NodeFailed(string NodeId, string Error, long ElapsedMs) : ExecutionEvent;

/// <summary>Progress text for a node, such as a loop's "2/5"; published only with
/// <see cref="ExecutionOptions.EmitNodeStatus"/>.</summary>
public sealed record NodeStatusReported(string NodeId, string Status) : ExecutionEvent;

/// <summary>The last event of a run (of one logical run inside a session).</summary>
public sealed record GraphCompleted(ExecutionResult Result) : ExecutionEvent;

/// <summary>An open process scope began its teardown. Reasons: close, quiescence, cancel,
/// invariant-violation, owner-fault.</summary>
public sealed record ScopeTeardownStarted(string ScopeId, string Reason) : ExecutionEvent;

/// <summary>A scope's teardown finished.</summary>
public sealed record ScopeTeardownCompleted(string ScopeId) : ExecutionEvent;

/// <summary>A scope's teardown threw.</summary>
public sealed record ScopeTeardownFailed(string ScopeId, string Error) : ExecutionEvent;
