namespace Evrizo.Core.Execution;

/// The outcome of one node activation.
public enum ActivationOutcome
{
    /// <summary>
    /// Each activation ends in exactly one of these outcomes.
    /// </summary>
    Completed,
    Failed,
    Retrying,
    Canceled,
    Abandoned,
}
