using Evrizo.Shared.Ade;

namespace Evrizo.Ade.Host;

/// <summary>
/// Executes a flow file as a scheduler for scripted-step work. The flow's model step is never run
/// here: it arrives as an ("Rpc", Id, Payload) request, its answer returns through
/// <c>flow.completeRequest</c>, and a run with no runner suspends as "awaiting-model" instead.
/// </summary>
public interface IFlowHub : IAsyncDisposable
{
    event Action? Changed;
    event Action<FlowRunView>? RunCompleted;
    /// <summary>
    /// RunningCount and PausedCount are separate reads and may not agree with each other or with
    /// HasActiveRuns.
    /// </summary>
    int RunningCount { get; }
    int PausedCount { get; }
    /// <summary>True while any run holds execution - written through a field, so a single read is coherent.</summary>
    bool HasActiveRuns { get; }

    FlowRunView[] Snapshot(string project);
    /// <summary>Live only; a past run survives in the log and never as a second delivery.</summary>
    FlowRunView[] ActiveRunsFor(string project, string flowPath);
    Attention[] Waiting();
    string[] ActiveLabels();
    /// <summary>
    /// Clears attention for a flow so it drops out of Waiting.
    /// </summary>
    void MarkSeen(string project, string flowPath);
    /// <summary>Refuses a busy hub: a triggered run will not queue, because it would record a start it never made.</summary>
    FlowRunView StartTriggered(TriggerRunRequest request, Dictionary<string, string>? inputs = null);
    /// <summary>
    /// Stops every active run of the given flow file in that project.
    /// </summary>
    void CancelFlowRuns(string project, string flowPath);
    Task<CommandReply> ExecuteAsync(AdeCommand command, CancellationToken ct);
}
