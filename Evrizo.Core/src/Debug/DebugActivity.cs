/*
 * Wraps one execution event so it can be passed along as a debug event.
 */
using Evrizo.Core.Execution;

namespace Evrizo.Core.Debug;

public sealed record DebugActivity(ExecutionEvent Event) : DebugEvent;
