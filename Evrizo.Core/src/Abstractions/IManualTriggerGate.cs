namespace Evrizo.Core.Abstractions;

/// <summary>
/// Abstraction over the run-scoped fire signal for <c>ManualTrigger</c> — here to
/// keep node assemblies decoupled from runner internals.
/// </summary>
public interface IManualTriggerGate
{
    /// <summary>
    /// Completes when an external caller has fired this trigger instance;
    /// <paramref name="ct"/> cancels the wait.
    /// </summary>
    Task WaitAsync(CancellationToken ct);
}
