namespace Evrizo.Core.Execution;

/// <summary>
/// Internal event consumed by the single scheduler loop.
/// Sources and operators post these onto the run's channel; the scheduler is
/// the only thing that mutates run state.
/// </summary>
internal abstract record SchedulerEvent;

/// <summary>
/// A source node emitted a message (<c>source.emit(msg)</c>).
/// The scheduler forwards it to the source's wires.
/// </summary>
/// <param name="SourceNodeId">The emitting source node.</param>
/// <param name="Msg">The emitted message, handed by reference.</param>
internal sealed record TriggerEmitted(string SourceNodeId, Core.Abstractions.Message Msg) : SchedulerEvent;

/// <summary>
/// A source node's <c>RunAsync</c> ran to completion.
/// Drives per-source completion.
/// </summary>
/// <param name="SourceNodeId">The source that finished.</param>
internal sealed record SourceCompleted(string SourceNodeId) : SchedulerEvent;

/// <summary>
/// A source node's <c>RunAsync</c> faulted. The error is
/// recorded on the run; other sources keep running (per-source isolation).
/// </summary>
/// <param name="SourceNodeId">The faulted source.</param>
/// <param name="Error">Description of the error for the run record.</param>
internal sealed record SourceFaulted(string SourceNodeId, string Error) : SchedulerEvent;

/// <summary>
/// Posted when the run begins stopping.
/// </summary>
/// <param name="Graceful">True for a graceful stop (cancel triggers, drain downstream);
/// false for an immediate stop.</param>
internal sealed record StopRequested(bool Graceful) : SchedulerEvent;
