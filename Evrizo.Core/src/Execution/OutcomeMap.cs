using Evrizo.Core.Abstractions;

namespace Evrizo.Core.Execution;

/// <summary>How one activation of a node resolved.</summary>
internal enum BranchOutcome
{
    /// <summary>It ran and its outputs were committed (an error route counts too).</summary>
    Produced,

    /// <summary>It failed and the failure was recorded.</summary>
    Failed,

    /// <summary>Its branch was not taken (a loop instance whose body died).</summary>
    RoutedSkip,

    /// <summary>It could never run: an input or reference it needs was ruled out.</summary>
    Impossible,
}

/// <summary>
/// The outcome of every resolved (node, activation correlation). A resolved activation never
/// runs again, and messages for it are no longer delivered.
/// </summary>
internal sealed class OutcomeMap
{
    private readonly Dictionary<(string NodeId, Correlation Ac), BranchOutcome> _outcomes = new();
    private readonly List<(string NodeId, string Error)> _failures = new();

    /// <summary>Recorded failures in the order they happened.</summary>
    public IReadOnlyList<(string NodeId, string Error)> Failures => _failures;

    /// <summary>Nodes ruled out at some correlation that never ran or failed at any.</summary>
    public IReadOnlyCollection<string> SkippedNodeIds
    {
        get
        {
            var ran = _outcomes.Where(kv => kv.Value != BranchOutcome.Impossible).Select(kv => kv.Key.NodeId).ToHashSet(StringComparer.Ordinal);
            return _outcomes.Where(kv => kv.Value == BranchOutcome.Impossible && !ran.Contains(kv.Key.NodeId))
                .Select(kv => kv.Key.NodeId).ToHashSet(StringComparer.Ordinal);
        }
    }

    public bool Has(string nodeId, Correlation ac) => _outcomes.ContainsKey((nodeId, ac));

    public bool TryGet(string nodeId, Correlation ac, out BranchOutcome outcome) => _outcomes.TryGetValue((nodeId, ac), out outcome);

    public void Record(string nodeId, Correlation ac, BranchOutcome outcome, string? error)
    {
        _outcomes[(nodeId, ac)] = outcome;
        if (outcome == BranchOutcome.Failed) _failures.Add((nodeId, error ?? "Node failed."));
    }

    public void RecordImpossible(string nodeId, Correlation ac) => _outcomes[(nodeId, ac)] = BranchOutcome.Impossible;

    public void Clear()
    {
        _outcomes.Clear();
        _failures.Clear();
    }
}
