namespace Evrizo.Core.Execution;

/// <summary>The result of tearing one scope down; <see cref="Failure"/> is null on success.</summary>
internal sealed record ScopeTeardownResult(string ScopeId, Exception? Failure);

/// <summary>
/// The open process scopes of a run, newest last. A scope is closed by its close node, and
/// whatever is still open when the run ends is torn down newest first. Each teardown runs once.
/// </summary>
internal sealed class ScopeLedger
{
    private readonly List<(string ScopeId, Func<CancellationToken, Task> Teardown)> _open = new();
    private readonly object _gate = new();

    public bool IsEmpty
    {
        get { lock (_gate) return _open.Count == 0; }
    }

    /// <summary>The open scope ids, newest first.</summary>
    public IReadOnlyList<string> OpenScopeIds
    {
        get { lock (_gate) return _open.Select(s => s.ScopeId).Reverse().ToList(); }
    }

    public void Push(string scopeId, Func<CancellationToken, Task> teardown)
    {
        lock (_gate) _open.Add((scopeId, teardown));
    }

    /// <summary>Tears down the newest open scope with this id.</summary>
    public async Task<ScopeTeardownResult> CloseTopAsync(string scopeId, CancellationToken ct)
    {
        Func<CancellationToken, Task>? teardown = null;
        lock (_gate)
        {
            var i = _open.FindLastIndex(s => s.ScopeId == scopeId);
            if (i >= 0)
            {
                teardown = _open[i].Teardown;
                _open.RemoveAt(i);
            }
        }
        if (teardown is null)
            return new ScopeTeardownResult(scopeId, new InvalidOperationException($"No open scope '{scopeId}' to close."));
        return await RunAsync(scopeId, teardown, ct).ConfigureAwait(false);
    }

    /// <summary>Tears down every scope still open, newest first, and empties the ledger.</summary>
    public async Task<IReadOnlyList<ScopeTeardownResult>> DrainOnceAsync(string reason, CancellationToken ct)
    {
        List<(string ScopeId, Func<CancellationToken, Task> Teardown)> drained;
        lock (_gate)
        {
            drained = Enumerable.Reverse(_open).ToList();
            _open.Clear();
        }
        var results = new List<ScopeTeardownResult>(drained.Count);
        foreach (var (scopeId, teardown) in drained)
            results.Add(await RunAsync(scopeId, teardown, ct).ConfigureAwait(false));
        return results;
    }

    private static async Task<ScopeTeardownResult> RunAsync(string scopeId, Func<CancellationToken, Task> teardown, CancellationToken ct)
    {
        try
        {
            await teardown(ct).ConfigureAwait(false);
            return new ScopeTeardownResult(scopeId, null);
        }
        catch (Exception ex)
        {
            return new ScopeTeardownResult(scopeId, ex);
        }
    }
}
