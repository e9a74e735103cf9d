using System.Collections.ObjectModel;
using System.Reactive;
using Evrizo.Infrastructure.Local;
using Evrizo.Shared.Ade;
using ReactiveUI;

namespace Evrizo.Ade.Flows;

/// <summary>One selectable option for a combo box - a machine <see cref="Key"/> with a localized
/// <see cref="Label"/>, so a saved trigger/policy string is translated the moment it is shown.</summary>
public sealed record NamedOption(string Key, string Label)
{
    /// <summary>
    /// The combo box shows ToString, so it displays the localized label rather than the key.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>The per-flow automation panel: the flow's triggers plus one watch policy. Triggers
/// are added, listed, toggled, run, and deleted here; the watch policy is a single dropdown
/// that saves the moment it changes.</summary>
public sealed class FlowAutomationViewModel : ReactiveObject
{
    private readonly string project;
    private readonly string flowPath;
    private readonly Func<AdeCommand, Task<CommandReply>> send;

    public ObservableCollection<FlowTriggerView> Triggers { get; } = [];

    public NamedOption[] KindOptions { get; }
    public NamedOption[] ConcurrencyOptions { get; }
    public NamedOption[] WatchOptions { get; }

    private bool isOpen;
    private NamedOption? selectedKind, selectedConcurrency, selectedWatch;
    private string newSpec = "15m";
    private string error = "";

    // The watch policy changes through Apply() when the daemon pushes state; that must not be
    // echoed back to the daemon as a fresh save.
    private bool suppressWatch;

    public FlowAutomationViewModel(string project, string flowPath,
        Func<AdeCommand, Task<CommandReply>> send)
    {
        this.project = project;
        this.flowPath = flowPath;
        this.send = send;

        KindOptions =
        [
            new("timer", AdeText.Get("TriggerKindTimer")),
            new("file", AdeText.Get("TriggerKindFile")),
        ];
        ConcurrencyOptions =
        [
            new("skip", AdeText.Get("ConcurrencySkip")),
            new("parallel", AdeText.Get("ConcurrencyParallel")),
            new("queue_latest", AdeText.Get("ConcurrencyQueueLatest")),
            new("cancel_previous", AdeText.Get("ConcurrencyCancelPrevious")),
        ];
        WatchOptions =
        [
            new("never", AdeText.Get("WatchPolicyNever")),
            new("on_failure", AdeText.Get("WatchPolicyOnFailure")),
            new("on_non_empty", AdeText.Get("WatchPolicyOnNonEmpty")),
            new("always", AdeText.Get("WatchPolicyAlways")),
        ];
        // The panel starts on the first option of each list: timer, skip and never.
        selectedKind = KindOptions[0];
        selectedConcurrency = ConcurrencyOptions[0];
        selectedWatch = WatchOptions[0];

        // Opening or closing the panel clears any old error.
        ToggleOpenCommand = ReactiveCommand.Create(() => { IsOpen = !IsOpen; Error = ""; });
        CloseCommand = ReactiveCommand.Create(() => { IsOpen = false; });
        AddTriggerCommand = ReactiveCommand.CreateFromTask(AddTriggerAsync);
        ToggleTriggerCommand = ReactiveCommand.CreateFromTask<FlowTriggerView>(ToggleTriggerAsync);
        RunTriggerNowCommand = ReactiveCommand.CreateFromTask<FlowTriggerView>(RunTriggerNowAsync);
        DeleteTriggerCommand = ReactiveCommand.CreateFromTask<FlowTriggerView>(DeleteTriggerAsync);
    }

    public ReactiveCommand<Unit, Unit> ToggleOpenCommand { get; }
    public ReactiveCommand<Unit, Unit> CloseCommand { get; }
    public ReactiveCommand<Unit, Unit> AddTriggerCommand { get; }
    public ReactiveCommand<FlowTriggerView, Unit> ToggleTriggerCommand { get; }
    public ReactiveCommand<FlowTriggerView, Unit> RunTriggerNowCommand { get; }
    public ReactiveCommand<FlowTriggerView, Unit> DeleteTriggerCommand { get; }

    public bool IsOpen
    {
        get => isOpen;
        set => this.RaiseAndSetIfChanged(ref isOpen, value);
    }

    public string NewSpec
    {
        get => newSpec;
        // A null from the binding is stored as "", so Trim in AddTriggerAsync never sees null.
        set => this.RaiseAndSetIfChanged(ref newSpec, value ?? "");
    }

    public string Error
    {
        get => error;
        private set
        {
            this.RaiseAndSetIfChanged(ref error, value);
            // HasError is derived from Error, so it has to be raised together with it.
            this.RaisePropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => Error.Length > 0;

    public NamedOption SelectedKind
    {
        // Never null after construction, because the constructor selects the first option.
        get => selectedKind!;
        set => this.RaiseAndSetIfChanged(ref selectedKind, value);
    }

    public NamedOption SelectedConcurrency
    {
        get => selectedConcurrency!;
        set => this.RaiseAndSetIfChanged(ref selectedConcurrency, value);
    }

    /// <summary>Bound TwoWay from the watch dropdown - saves the new policy the moment it
    /// changes (no Save button), with any stale error cleared.</summary>
    public NamedOption SelectedWatch
    {
        get => selectedWatch!;
        set
        {
            // Records compare by value, so choosing an option with the same Key and Label again is
            // a no-op and sends no duplicate save.
            if (value is null || selectedWatch == value) return;
            this.RaiseAndSetIfChanged(ref selectedWatch, value);
            // The save is not awaited, so the setter returns at once; a failure shows up later
            // through Error.
            if (!suppressWatch) _ = SaveWatchAsync(value.Key);
            NotifyBadge();
        }
    }

    /// <summary>How many automations are on for this flow - the enabled triggers plus a
    /// non-off watch policy; drives the count badge on the button.</summary>
    public int ActiveCount =>
        Triggers.Count(t => t.Enabled) + ((SelectedWatch.Key != "never") ? 1 : 0);

    public string ButtonLabel =>
        ActiveCount > 0 ? $"{AdeText.Get("FlowAutomation")} ({ActiveCount})" : AdeText.Get("FlowAutomation");

    public void Apply(FlowTriggerView[] allTriggers, FlowWatchRule[] allWatches)
    {
        // Only triggers whose path matches this flow under AdePaths.PathComparer are kept; the
        // rest of the daemon's list belongs to other panels.
        var theirs = allTriggers.Where(t => AdePaths.PathComparer.Equals(t.FlowPath, flowPath)).ToArray();
        // The daemon's list replaces the shown triggers, which includes any change made by the
        // commands below.
        CollectionItems.Update(Triggers, theirs);

        // A flow with no watch rule reads as "never".
        var key = allWatches.FirstOrDefault(w => AdePaths.PathComparer.Equals(w.FlowPath, flowPath))?.Policy ?? "never";
        // A policy key that matches no option falls back to the first option, "never", so the
        // dropdown always holds a valid entry.
        var watch = WatchOptions.FirstOrDefault(o => o.Key == key) ?? WatchOptions[0];
        // The flag is cleared in a finally block, so a throw from the setter cannot leave later
        // user changes unsaved.
        suppressWatch = true;
        try { SelectedWatch = watch; }
        finally { suppressWatch = false; }
        // Runs even when the watch is unchanged, because the setter returns early then and the
        // enabled triggers may still have changed the count.
        NotifyBadge();
    }

    private async Task AddTriggerAsync()
    {
        Error = "";
        var trigger = new FlowTriggerView("", project, flowPath, SelectedKind.Key)
        {
            Enabled = true,
            Spec = NewSpec.Trim(),
            Concurrency = SelectedConcurrency.Key,
        };
        var reply = await send(new AdeCommand(project, "flow-trigger-save") { Trigger = trigger });
        // On failure the typed spec is kept so the user can correct it and add again.
        if (reply.Error is { } error) { Error = error; return; }
        // Reset the spec to a sensible default for the kind so the next add is a one-click change.
        NewSpec = SelectedKind.Key == "timer" ? "15m" : "";
    }

    private async Task ToggleTriggerAsync(FlowTriggerView trigger)
    {
        Error = "";
        var reply = await send(new AdeCommand(project, "flow-trigger-toggle")
            { TriggerId = trigger.Id, Enabled = !trigger.Enabled });
        if (reply.Error is { } error) Error = error;
    }

    private async Task RunTriggerNowAsync(FlowTriggerView trigger)
    {
        Error = "";
        var reply = await send(new AdeCommand(project, "flow-trigger-run-now") { TriggerId = trigger.Id });
        if (reply.Error is { } error) Error = error;
    }

    private async Task DeleteTriggerAsync(FlowTriggerView trigger)
    {
        Error = "";
        var reply = await send(new AdeCommand(project, "flow-trigger-delete") { TriggerId = trigger.Id });
        if (reply.Error is { } error) Error = error;
    }

    private async Task SaveWatchAsync(string policy)
    {
        Error = "";
        var reply = await send(new AdeCommand(project, "flow-watch-set") { FlowPath = flowPath, WatchPolicy = policy });
        if (reply.Error is { } error) Error = error;
    }

    private void NotifyBadge()
    {
        this.RaisePropertyChanged(nameof(ActiveCount));
        this.RaisePropertyChanged(nameof(ButtonLabel));
    }
}
