namespace Evrizo.Core.Debug;

/// <summary>
/// The scheduler's side of a debugger: it asks before launching each ready node whether to
/// pause, reports the pause, and resumes when <see cref="Resumes"/> yields.
/// </summary>
public interface IDebugCoordinator
{
    IObservable<StepMode> Resumes { get; }

    bool ShouldPauseBefore(string nodeId);

    void OnBreakpointHit(string nodeId, IReadOnlyDictionary<string, object?> inputs);
}
