using Evrizo.Core.Abstractions;
using Evrizo.Core.Debug;
using Evrizo.Core.Graph;

namespace Evrizo.Core.Execution;

/// <summary>Identifies one node activation within a run.</summary>
internal readonly record struct ActivationId(long Value);

/// <summary>Identifies one armed timer within a run; ordered by arming.</summary>
internal readonly record struct TimerId(long Value);

/// <summary>A body worker finished with a successful result.</summary>
internal sealed record ActivationCompleted(ActivationId Id, NodeResult Result) : SchedulerEvent;

/// <summary>A body worker failed, or the activation failed before dispatch
/// (<paramref name="PreDispatch"/>: gathering inputs or resolving parameters).</summary>
internal sealed record ActivationFaulted(ActivationId Id, string Error, bool PreDispatch) : SchedulerEvent;

/// <summary>A body worker observed the run's cancellation.</summary>
internal sealed record ActivationCanceled(ActivationId Id) : SchedulerEvent;

/// <summary>An edge gave up a message, so parked messages for it may move in.</summary>
internal sealed record CommitProgressed(EdgeId Edge) : SchedulerEvent;

/// <summary>A timer's wakeup elapsed.</summary>
internal sealed record TimerFired(TimerId Id) : SchedulerEvent;

/// <summary>The debugger resumed a paused run.</summary>
internal sealed record DebugResume(StepMode Mode) : SchedulerEvent;

/// <summary>A delay node's armed activation: the message it holds and when it is released.</summary>
internal sealed record ArmedTimer(TimerId Id, string NodeId, Correlation Ac, string OutputPort, DateTimeOffset Deadline,
    Message Msg, Correlation Mc, CancellationTokenSource Wakeup);
