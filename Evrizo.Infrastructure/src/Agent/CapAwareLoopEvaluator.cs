using Microsoft.Agents.AI;

namespace Evrizo.Infrastructure.Agent;

/// <summary>
/// Passes every loop decision through from the inner evaluator and remembers the last one. When
/// the loop has ended and the last decision still asked for another iteration, the loop stopped
/// because of its iteration cap, not because the work was done.
/// </summary>
internal sealed class CapAwareLoopEvaluator : LoopEvaluator
{
    private readonly LoopEvaluator _inner;

    public CapAwareLoopEvaluator(LoopEvaluator inner) => _inner = inner;

    /// <summary>True when the most recent evaluation asked the loop to continue.</summary>
    public bool LimitReached { get; private set; }

    public override async ValueTask<LoopEvaluation> EvaluateAsync(LoopContext context, CancellationToken cancellationToken)
    {
        var evaluation = await _inner.EvaluateAsync(context, cancellationToken).ConfigureAwait(false);
        LimitReached = evaluation.ShouldReinvoke;
        return evaluation;
    }
}
