using Evrizo.Core.Abstractions;

namespace Evrizo.Core.Execution;

/// <summary>
/// Static, side-effect-free evaluation of the looper contract: given a single
/// trigger on a looper node's declared port, decide what to emit on which output.
/// No I/O, no concurrency, no state — extracted out of the node so the rule can be
/// unit-tested without standing up the executor pipeline.
///
/// The execution core calls <see cref="Step"/> once per port-fire, emits the
/// returned <see cref="LoopFrame"/> when <see cref="LooperEmit.Loop"/> is returned,
/// and forwards <see cref="LooperEmit.Done"/>'s accompanying (un-framed) payload
/// on the "done" port.
/// </summary>
internal static class LooperLogic
{
    /// <summary>The two outcomes of a single <see cref="Step"/> call.</summary>
    internal enum LooperEmit
    {
        /// <summary>Emit the payload on the "loop" output, stamped with the frame.</summary>
        Loop,

        /// <summary>Emit the payload on the "done" output with no frame (drops the loop frame).</summary>
        Done,
    }

    /// <summary>
    /// One-shot decision returned by <see cref="Step"/>. <see cref="Frame"/> is non-null
    /// only when <see cref="Emit"/> is <see cref="LooperEmit.Loop"/>.
    /// </summary>
    internal readonly record struct Decision(LooperEmit Emit, LoopFrame? Frame);

    /// <summary>
    /// Single-iteration evaluation of the looper contract.
    /// </summary>
    /// <remarks>
    /// Rules:
    /// <list type="bullet">
    /// <item><description>Trigger on "in": n &lt;= 0 → Done (no iterations); otherwise → Loop with iteration 0.</description></item>
    /// <item><description>Trigger on "break": Done.</description></item>
    /// <item><description>Any other trigger (continuation): next = current.Iteration + 1; if next &gt;= n → Done, else → Loop with iteration = next.</description></item>
    /// </list>
    /// </remarks>
    public static Decision Step(string port, LoopFrame current, string instanceId, int n)
    {
        // Port names are compared ordinally and case-sensitively, so only the exact "in" starts a
        // loop.
        if (port == "in")
        {
            // A non-positive count yields no iterations, so the "in" payload goes straight to
            // "done". With n = 3, "in" gives iteration 0.
            return n <= 0
                ? new Decision(LooperEmit.Done, null)
                : new Decision(LooperEmit.Loop, new LoopFrame(instanceId, 0));
        }

        // Break ignores both current and n, so it ends the loop at any iteration, even if current
        // is default.
        if (port == "break")
        {
            return new Decision(LooperEmit.Done, null);
        }

        // Continuation tick.
        var next = current.Iteration + 1;
        // Every port other than "in" and "break" counts as a continuation. With n = 3 and current
        // iteration 1, next is 2 and loops; from 2, next is 3 and ends in Done. If
        // current.Iteration is int.MaxValue, the increment wraps to a negative value under default
        // unchecked arithmetic and the loop continues.
        return next >= n
            ? new Decision(LooperEmit.Done, null)
            : new Decision(LooperEmit.Loop, new LoopFrame(instanceId, next));
    }
}
