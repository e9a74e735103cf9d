using Evrizo.Core.Abstractions;
using Evrizo.Nodes.Internal;

namespace Evrizo.Nodes.Container;

/// <summary>
/// Handle for a detached container. "Pid" is 0 (nothing to suspend); "resume" is a no-op; "kill-tree"
/// performs a graceful <c>stop</c> with the node's grace window when the node's kill strategy is graceful,
/// then always <see cref="ContainerSupport.ReapAsync"/>. The strategy passed by the caller is not used.
/// </summary>
internal sealed class ContainerHandle : IProcessHandle
{
    private readonly string _runtime;
    private readonly string _cid;
    private readonly string? _logicalName;
    private readonly IProcessRunner _runner;
    private readonly string _killStrategy;
    private readonly int _graceSeconds;
    private readonly object _gate = new();
    private bool _reaped;

    public ContainerHandle(string runtime, string cid, string? name,
        IProcessRunner runner, string killStrategy, int graceSeconds)
    {
        _runtime = runtime;
        _cid = cid;
        _logicalName = name;
        _runner = runner;
        _killStrategy = killStrategy;
        _graceSeconds = graceSeconds;
    }

    /// <inheritdoc />
    public int Pid => 0;

    /// <inheritdoc />
    public void Resume() { }

    /// <inheritdoc />
    public async Task KillTreeAsync(TimeSpan grace, KillStrategy strategy, CancellationToken ct)
    {
        // The flag is set under the lock before any await, so KillTreeAsync and Dispose reap at
        // most once. A later or concurrent call returns immediately even while the first is still
        // running.
        lock (_gate)
        {
            if (_reaped) return;
            _reaped = true;
        }
        if (_killStrategy == "graceful" && _graceSeconds > 0)
        {
            try
            {
                var stop = new ProcessRequest(_runtime,
                    new[] { "stop", "-t", _graceSeconds.ToString(), _cid },
                    TimeoutMilliseconds: _graceSeconds * 1000 + 30_000);
                await _runner.RunAsync(stop, ct).ConfigureAwait(false);
            }
            catch { }
        }
        // Reaping ignores ct so that a cancelled run still removes the container.
        await ContainerSupport.ReapAsync(_runtime, _cid, _logicalName, _runner, CancellationToken.None)
            .ConfigureAwait(false);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_reaped) return;
            _reaped = true;
        }
        try
        {
            // Dispose is synchronous, so it blocks on the reap, and any failure is swallowed.
            ContainerSupport.ReapAsync(_runtime, _cid, _logicalName, _runner, CancellationToken.None)
                .GetAwaiter().GetResult();
        }
        catch { }
    }
}
