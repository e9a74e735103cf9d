/*
 * Turns a project snapshot into the state of the active-flows tab. Apply fills the active runs,
 * per-flow count badges and triggers, and sets the tab title to the active count. RecentRuns is
 * filled only by LoadRecentAsync or RefreshRecentCommand, because Apply never touches it. Each
 * action handler sends one AdeCommand through the injected send delegate, clears Fault before
 * sending and stores any reply error there. No handler edits the collections, so results appear
 * only after the next Apply or reload.
 */
using System.Collections.ObjectModel;
using Evrizo.Infrastructure.Local;
using Evrizo.Shared.Ade;
using ReactiveUI;

namespace Evrizo.Ade.Flows;

public sealed record ActiveFlowGroupBadge(string FlowPath, string FlowName, int Count)
{
    /// <summary>
    /// A count of 0 or 1 shows the bare name. A count of 3 shows "Name × 3".
    /// </summary>
    public string Label => Count <= 1 ? FlowName : $"{FlowName} × {Count}";
}

public sealed record ActiveRunItem(FlowRunView Run)
{
    public string RunId => Run.RunId;
    public string FlowPath => Run.FlowPath;
    /// <summary>
    /// When the run's name is null or whitespace, the file name without extension is used instead,
    /// so "flows/ingest.flow" becomes "ingest".
    /// </summary>
    public string FlowName => string.IsNullOrWhiteSpace(Run.FlowName) ? Path.GetFileNameWithoutExtension(Run.FlowPath) : Run.FlowName;
    public string State => Run.State;
    public string Source => Run.TriggerSource;
    /// <summary>
    /// A paused node takes precedence, then the last node still marked "running". With neither, the
    /// value is empty, which makes HasCurrentNode false.
    /// </summary>
    public string CurrentNode => Run.PausedNodeId ?? Run.Nodes.LastOrDefault(n => n.Status == "running")?.NodeId ?? "";
    public bool HasCurrentNode => CurrentNode.Length > 0;
    /// <summary>
    /// Elapsed time is shown when known. Otherwise the start time is shown as local clock time.
    /// </summary>
    public string TimeLabel => Run.ElapsedMs is { } ms ? FormatMs(ms) : Run.StartedAt.ToLocalTime().ToString("HH:mm:ss");
    public string Error => Run.Error ?? "";
    public bool HasError => Error.Length > 0;
    public bool IsFailed => Run.State == "failed";
    public bool IsPaused => Run.State == "paused";
    public bool IsRunning => Run.State == "running";

    /// <summary>
    /// Formats 1500 as "1.5s" and 999 as "999ms".
    /// </summary>
    private static string FormatMs(long ms) => ms >= 1000 ? $"{ms / 1000d:0.0}s" : $"{ms}ms";
}

public sealed record TriggerListItem(FlowTriggerView Trigger)
{
    public string Id => Trigger.Id;
    public string FlowPath => Trigger.FlowPath;
    public string FlowName => Path.GetFileNameWithoutExtension(Trigger.FlowPath);
    /// <summary>
    /// Every kind other than "file" is labelled as a timer.
    /// </summary>
    public string KindLabel => Trigger.Kind == "file" ? AdeText.Get("TriggerKindFile") : AdeText.Get("TriggerKindTimer");
    public string Spec => Trigger.Spec;
    public string Concurrency => Trigger.Concurrency;
    public bool Enabled => Trigger.Enabled;
    public bool AutoPaused => Trigger.AutoPaused;
    /// <summary>
    /// The label names the action the toggle will take: pause when the trigger is enabled, enable
    /// when it is not.
    /// </summary>
    public string ToggleLabel => Trigger.Enabled ? AdeText.Get("CoordinatorPause") : AdeText.Get("CoordinatorEnable");
    /// <summary>
    /// The text is empty when no next run is scheduled, which makes HasNextRun false.
    /// </summary>
    public string NextRunText =>
        Trigger.NextRunUtc is { } t ? AdeText.Format("TriggerNextRun", t.ToLocalTime().ToString("HH:mm:ss")) : "";
    public bool HasNextRun => NextRunText.Length > 0;
    public string LastError => Trigger.LastError ?? "";
    public bool HasLastError => LastError.Length > 0;
}

public sealed class ActiveFlowsTabViewModel : TabViewModel
{
    private readonly string project;
    private readonly Func<AdeCommand, Task<CommandReply>> send;
    private readonly Func<string, Task> openFlow;
    /// <summary>
    /// Holds the flag from the last Apply. TogglePauseAsync sends the opposite value but leaves
    /// this field unchanged.
    /// </summary>
    private bool automationPaused;
    private string fault = "";

    public ObservableCollection<ActiveFlowGroupBadge> ActiveGroups { get; } = new();
    public ObservableCollection<ActiveRunItem> ActiveRuns { get; } = new();
    public ObservableCollection<TriggerListItem> Triggers { get; } = new();
    public ObservableCollection<ActiveRunItem> RecentRuns { get; } = new();

    /// <summary>
    /// The tab key pairs "active-flows" with the project. OpenFlowCommand passes the path straight
    /// to the openFlow delegate, and the other commands wrap the private handlers below.
    /// </summary>
    public ActiveFlowsTabViewModel(
        string project,
        Func<AdeCommand, Task<CommandReply>> send,
        Func<string, Task> openFlow)
        : base(new TabKey("active-flows", project), AdeText.Get("ActiveFlows"))
    {
        this.project = project;
        this.send = send;
        this.openFlow = openFlow;
        ToggleAutomationPauseCommand = ReactiveCommand.CreateFromTask(async () => await TogglePauseAsync());
        RefreshRecentCommand = ReactiveCommand.CreateFromTask(async () => await LoadRecentAsync());
        OpenFlowCommand = ReactiveCommand.CreateFromTask<string>(openFlow);
        CancelRunCommand = ReactiveCommand.CreateFromTask<ActiveRunItem>(async item => await CancelRunAsync(item));
        ToggleTriggerCommand = ReactiveCommand.CreateFromTask<TriggerListItem>(async item => await ToggleTriggerAsync(item));
        RunTriggerNowCommand = ReactiveCommand.CreateFromTask<TriggerListItem>(async item => await RunTriggerNowAsync(item));
        DeleteTriggerCommand = ReactiveCommand.CreateFromTask<TriggerListItem>(async item => await DeleteTriggerAsync(item));
    }

    public ReactiveCommand<Unit, Unit> ToggleAutomationPauseCommand { get; }
    public ReactiveCommand<Unit, Unit> RefreshRecentCommand { get; }
    public ReactiveCommand<string, Unit> OpenFlowCommand { get; }
    public ReactiveCommand<ActiveRunItem, Unit> CancelRunCommand { get; }
    public ReactiveCommand<TriggerListItem, Unit> ToggleTriggerCommand { get; }
    public ReactiveCommand<TriggerListItem, Unit> RunTriggerNowCommand { get; }
    public ReactiveCommand<TriggerListItem, Unit> DeleteTriggerCommand { get; }

    public bool AutomationPaused
    {
        get => automationPaused;
        private set
        {
            this.RaiseAndSetIfChanged(ref automationPaused, value);
            // PauseButtonLabel is computed from this flag, so it needs its own change
            // notification.
            this.RaisePropertyChanged(nameof(PauseButtonLabel));
        }
    }

    public string PauseButtonLabel => AutomationPaused ? AdeText.Get("ResumeAutomation") : AdeText.Get("PauseAutomation");

    public string Fault
    {
        get => fault;
        private set
        {
            this.RaiseAndSetIfChanged(ref fault, value);
            // HasFault is derived from Fault, so it is re-announced on every set.
            this.RaisePropertyChanged(nameof(HasFault));
        }
    }

    public bool HasFault => Fault.Length > 0;
    /// <summary>
    /// These counts raise no notifications of their own. Apply and LoadRecentAsync raise them after
    /// updating the collections.
    /// </summary>
    public bool HasActiveGroups => ActiveGroups.Count > 0;
    public bool HasActiveRuns => ActiveRuns.Count > 0;
    public bool HasTriggers => Triggers.Count > 0;
    public bool HasRecentRuns => RecentRuns.Count > 0;

    public void Apply(ProjectView view)
    {
        AutomationPaused = view.AutomationPaused;
        // Only "running" and "paused" runs count as active, ordered by newest start first.
        var runs = view.Flows
            .Where(f => f.State is "running" or "paused")
            .OrderByDescending(f => f.StartedAt)
            .ToArray();
        CollectionItems.Update(ActiveRuns, runs.Select(r => new ActiveRunItem(r)).ToArray());
        // Runs whose paths AdePaths.PathComparer treats as equal share one badge. The badge name
        // comes from the group's first run, which is its newest. Badges are ordered by count
        // descending, then by name ignoring case.
        var groups = runs
            .GroupBy(r => r.FlowPath, AdePaths.PathComparer)
            .Select(g => new ActiveFlowGroupBadge(
                g.Key,
                string.IsNullOrWhiteSpace(g.First().FlowName) ? Path.GetFileNameWithoutExtension(g.Key) : g.First().FlowName,
                g.Count()))
            .OrderByDescending(g => g.Count)
            .ThenBy(g => g.FlowName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        CollectionItems.Update(ActiveGroups, groups);
        CollectionItems.Update(Triggers, view.Triggers.Select(t => new TriggerListItem(t)).ToArray());
        // With two active runs, the title uses the "ActiveFlowsCount" text formatted with 2. With
        // none, the plain tab name is restored.
        Title = runs.Length > 0 ? AdeText.Format("ActiveFlowsCount", runs.Length) : AdeText.Get("ActiveFlows");
        this.RaisePropertyChanged(nameof(HasActiveGroups));
        this.RaisePropertyChanged(nameof(HasActiveRuns));
        this.RaisePropertyChanged(nameof(HasTriggers));
    }

    public async Task LoadRecentAsync()
    {
        // Asks for at most 40 recent runs.
        var reply = await send(new AdeCommand(project, "flow-recent") { Limit = 40 });
        if (reply.Error is { } error)
        {
            // On error RecentRuns keeps its previous contents, and only Fault changes.
            Fault = error;
            return;
        }

        Fault = "";
        // A null run list is treated as empty, which clears RecentRuns.
        CollectionItems.Update(RecentRuns, (reply.FlowRuns ?? Array.Empty<FlowRunView>()).Select(r => new ActiveRunItem(r)).ToArray());
        this.RaisePropertyChanged(nameof(HasRecentRuns));
    }

    private async Task TogglePauseAsync()
    {
        // Clearing first hides a stale error while the request is pending. An error in the reply
        // replaces it.
        Fault = "";
        // Enabled carries the desired pause state: true when automation is currently running.
        var reply = await send(new AdeCommand(project, "automation-pause") { Enabled = !AutomationPaused });
        if (reply.Error is { } error)
            Fault = error;
    }

    private async Task CancelRunAsync(ActiveRunItem item)
    {
        Fault = "";
        // The run is identified by both its flow path and its run id.
        var reply = await send(new AdeCommand(project, "flow-cancel") { FlowPath = item.FlowPath, RunId = item.RunId });
        if (reply.Error is { } error)
            Fault = error;
    }

    private async Task ToggleTriggerAsync(TriggerListItem item)
    {
        Fault = "";
        // The new state is the opposite of the item's snapshot, which may be older than the host's
        // current state.
        var reply = await send(new AdeCommand(project, "flow-trigger-toggle") { TriggerId = item.Id, Enabled = !item.Enabled });
        if (reply.Error is { } error)
            Fault = error;
    }

    private async Task RunTriggerNowAsync(TriggerListItem item)
    {
        Fault = "";
        // Asks the host to fire this trigger now. Any new run shows up only through a later Apply.
        var reply = await send(new AdeCommand(project, "flow-trigger-run-now") { TriggerId = item.Id });
        if (reply.Error is { } error)
            Fault = error;
    }

    private async Task DeleteTriggerAsync(TriggerListItem item)
    {
        Fault = "";
        // There is no confirmation step. The trigger stays listed until the next Apply drops it.
        var reply = await send(new AdeCommand(project, "flow-trigger-delete") { TriggerId = item.Id });
        if (reply.Error is { } error)
            Fault = error;
    }
}
