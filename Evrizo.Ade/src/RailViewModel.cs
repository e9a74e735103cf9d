/*
 * Keeps the side rail for one selected project: three observable lists (attention items waiting on
 * the user, coordinator-managed sessions, other sessions), coordinator and active-flow status, and
 * a sorted flow list read from a FlowCatalog on disk. Select sets the project root, resets all
 * state, opens the catalog and subscribes to its throttled change events, each of which runs
 * Refresh on the main thread. Apply rebuilds the lists from a ProjectView snapshot, and
 * UpdateIndicator patches single sessions between snapshots; both ignore data from other projects.
 * Highlight marks the item matching a TabKey as active, and the remembered key lets later rebuilds
 * keep that mark. The flowRuns and flowSessions maps feed FlowIndicator, so flow indicators follow
 * both run and session changes.
 */
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DynamicData;
using Evrizo.Infrastructure.Local;
using Evrizo.Shared.Ade;


namespace Evrizo.Ade;

public sealed class RailViewModel : ReactiveObject, IDisposable
{
    private readonly SessionIndicators indicators;
    private readonly IDisposable flowBinding;
    /// <summary>
    /// Keyed by Tab.Id, which the flow code treats as the flow file path (Lookup(path),
    /// FlowIndicator(item.Tab.Id)).
    /// </summary>
    private readonly SourceCache<RailItem, string> flowItems = new(item => item.Tab.Id);
    private FlowCatalog catalog;
    private IDisposable changes;
    /// <summary>
    /// Each Refresh takes the next number; a call whose number is no longer the latest when its
    /// listing returns drops its result.
    /// </summary>
    private int refresh;
    /// <summary>
    /// Both maps use AdePaths.PathComparer so paths from sessions, runs and the catalog match under
    /// one path rule; Apply rebuilds them and Select clears them.
    /// </summary>
    private Dictionary<string, FlowRunView> flowRuns = new(AdePaths.PathComparer);
    private Dictionary<string, SessionView> flowSessions = new(AdePaths.PathComparer);
    private string root = "";
    /// <summary>
    /// Remembered so items built later by Apply and Refresh get the right IsActive without another
    /// Highlight call.
    /// </summary>
    private TabKey active;
    private string fault = "";
    private bool coordinatorEnabled;
    private bool coordinatorSelected;
    private SessionIndicator coordinatorIndicator;
    private int activeFlowsCount;
    private bool automationPaused;
    private bool activeFlowsSelected;

    public RailViewModel(Func<RailItem, Task> open, SessionIndicators indicators)
    {
        this.indicators = indicators;
        OpenItem = ReactiveCommand.CreateFromTask<RailItem>(open);
        // Flows mirrors the cache sorted by Tab.Id, ignoring case; the binding subscription is
        // disposed in Dispose.
        flowBinding = flowItems.Connect()
            .SortAndBind(
                out var flows,
                Comparer<RailItem>.Create((left, right) => StringComparer.OrdinalIgnoreCase.Compare(left.Tab.Id, right.Tab.Id)))
            .Subscribe();
        Flows = flows;
    }

    /// <summary>
    /// Items are immutable records, so an item changes by being replaced with a copy; only items
    /// whose IsActive differs are replaced, which keeps unchanged rows from raising change events.
    /// A null key deselects everything.
    /// </summary>
    internal void Highlight(TabKey key)
    {
        active = key;
        CoordinatorSelected = key?.Kind == "coordinator";
        ActiveFlowsSelected = key?.Kind == "active-flows";
        foreach (var collection in new[] { Waiting, CoordinatorSessions, Sessions })
        {
            for (var index = 0; index < collection.Count; index += 1)
            {
                if (collection[index].IsActive != (collection[index].Tab == key))
                {
                    collection[index] = collection[index] with { IsActive = collection[index].Tab == key };
                }
            }
        }
        foreach (var item in flowItems.Items.Where(item => item.IsActive != (item.Tab == key)))
        {
            flowItems.AddOrUpdate(item with { IsActive = item.Tab == key });
        }
    }

    public ReactiveCommand<RailItem, Unit> OpenItem { get; }
    public ObservableCollection<RailItem> Waiting { get; } = [];
    public ObservableCollection<RailItem> CoordinatorSessions { get; } = [];
    public ObservableCollection<RailItem> Sessions { get; } = [];
    public bool HasCoordinatorSessions => CoordinatorSessions.Count > 0;
    public ReadOnlyObservableCollection<RailItem> Flows { get; }
    public string WaitingTitle => AdeText.Format("WaitingForYou", Waiting.Count);
    public bool CoordinatorEnabled
    {
        get => coordinatorEnabled;
        private set
        {
            // The status label is derived from this flag, so it is raised here too.
            _ = this.RaiseAndSetIfChanged(ref coordinatorEnabled, value);
            this.RaisePropertyChanged(nameof(CoordinatorStatusLabel));
        }
    }
    public bool CoordinatorSelected
    {
        get => coordinatorSelected;
        private set => _ = this.RaiseAndSetIfChanged(ref coordinatorSelected, value);
    }
    public SessionIndicator CoordinatorIndicator
    {
        get => coordinatorIndicator;
        private set => _ = this.RaiseAndSetIfChanged(ref coordinatorIndicator, value);
    }
    public string CoordinatorStatusLabel => CoordinatorEnabled
        ? AdeText.Get("CoordinatorActive")
        : AdeText.Get("CoordinatorPaused");

    public int ActiveFlowsCount
    {
        get => activeFlowsCount;
        private set
        {
            // The label and HasActiveFlows are derived from the count and have no setters of their
            // own, so this setter raises them.
            _ = this.RaiseAndSetIfChanged(ref activeFlowsCount, value);
            this.RaisePropertyChanged(nameof(ActiveFlowsLabel));
            this.RaisePropertyChanged(nameof(HasActiveFlows));
        }
    }
    public bool HasActiveFlows => ActiveFlowsCount > 0;
    public bool AutomationPaused
    {
        get => automationPaused;
        private set => _ = this.RaiseAndSetIfChanged(ref automationPaused, value);
    }
    public bool ActiveFlowsSelected
    {
        get => activeFlowsSelected;
        private set => _ = this.RaiseAndSetIfChanged(ref activeFlowsSelected, value);
    }
    public string ActiveFlowsLabel => ActiveFlowsCount > 0
        ? AdeText.Format("ActiveFlowsCount", ActiveFlowsCount)
        : AdeText.Get("ActiveFlows");
    public string Fault
    {
        get => fault;
        internal set => _ = this.RaiseAndSetIfChanged(ref fault, value);
    }

    public event Action<FlowCatalog> FilesChanged;

    /// <summary>
    /// Returns the first waiting item whose reason is "permission" or "flow_paused", or the default
    /// value when none matches.
    /// </summary>
    public static Attention TrayTarget(IEnumerable<Attention> waiting)
        => waiting.FirstOrDefault(item => item.Reason is "permission" or "flow_paused");

    /// <summary>
    /// Between snapshots, a session not yet present in the lists is not added here; it appears on
    /// the next Apply.
    /// </summary>
    internal void UpdateIndicator(SessionView view)
    {
        if (!AdePaths.PathComparer.Equals(view.Project, root))
        {
            return;
        }
        if (view.Role == "coordinator")
        {
            var indicator = indicators.For(view);
            // An idle coordinator shows no indicator, so it is stored as null.
            CoordinatorIndicator = indicator.Kind == "idle" ? null : indicator;
            return;
        }
        var flowPath = view.FlowPath;
        if (flowPath is not null && flowPath.Length > 0)
        {
            // The session is stored even if no flow item has that path yet, so the item gets the
            // indicator once Refresh lists the file.
            flowSessions[flowPath] = view;
            UpdateFlowIndicator(flowPath);
            return;
        }
        var collection = view.ManagedByCoordinator ? CoordinatorSessions : Sessions;
        for (var index = 0; index < collection.Count; index += 1)
        {
            if (collection[index].Tab.Id == view.Id)
            {
                collection[index] = collection[index] with { Indicator = indicators.For(view) };
                return;
            }
        }
    }

    internal void Apply(ProjectView view)
    {
        // Session ids must be unique in the view, because ToDictionary throws on a duplicate key.
        var titles = view.Sessions.ToDictionary(s => s.Id, s => s.Title);
        // Each attention for this project becomes a coordinator, flow or session item, checked in
        // that order; a session not in view.Sessions gets the generic "Session" title.
        var waiting = view.Waiting
            .Where(a => AdePaths.PathComparer.Equals(a.Project, root))
            .Select(a => a switch
            {
                { IsCoordinator: true } =>
                    new RailItem(new("coordinator", root), AdeText.Get("Coordinator"), a)
                    {
                        Indicator = new(a.Reason),
                        IsActive = active == new TabKey("coordinator", root),
                    },
                { FlowPath: var path } when path is { Length: > 0 } =>
                    new RailItem(new("flow", a.FlowPath), Path.GetFileNameWithoutExtension(a.FlowPath), a)
                    {
                        Indicator = new(a.Reason),
                        IsActive = active == new TabKey("flow", a.FlowPath),
                    },
                _ => new RailItem(
                    new("session", a.Session),
                    titles.GetValueOrDefault(a.Session, AdeText.Get("Session")),
                    a)
                {
                    Indicator = new(a.Reason),
                    IsActive = active == new TabKey("session", a.Session),
                },
            })
            .ToArray();
        CollectionItems.Update(Waiting, waiting);
        // WaitingTitle is built from Waiting.Count and has no setter, so it is raised after the
        // update.
        this.RaisePropertyChanged(nameof(WaitingTitle));
        // The comparer swaps its arguments, so sessions sort newest LastActivityUtc first;
        // Nullable.Compare ranks null lowest, so nulls come last: 11:00, 10:00, null.
        var coordinator = SortedSnapshot.By(view.Sessions
                .Where(s => s.ManagedByCoordinator), session => session.LastActivityUtc,
                Comparer<DateTimeOffset?>.Create((left, right) => Nullable.Compare(right, left)))
            .Select(s => new RailItem(
                new TabKey("session", s.Id),
                s.Title,
                null)
            {
                Indicator = indicators.For(s),
                IsActive = active == new TabKey("session", s.Id),
            })
            .ToArray();
        CollectionItems.Update(CoordinatorSessions, coordinator);
        this.RaisePropertyChanged(nameof(HasCoordinatorSessions));
        // Plain sessions exclude flow sessions, the coordinator and coordinator-managed ones,
        // sorted newest LastMessageUtc first with nulls last.
        var sessions = SortedSnapshot.By(view.Sessions
                .Where(s => string.IsNullOrEmpty(s.FlowPath) && s.Role is not "coordinator" && !s.ManagedByCoordinator),
                session => session.LastMessageUtc,
                Comparer<DateTimeOffset?>.Create((left, right) => Nullable.Compare(right, left)))
            .Select(s => new RailItem(
                new TabKey("session", s.Id),
                s.Title,
                null)
            {
                Indicator = indicators.For(s),
                IsActive = active == new TabKey("session", s.Id),
            })
            .ToArray();
        CollectionItems.Update(Sessions, sessions);
        ActiveFlowsCount = view.Flows.Count(f => f.State is "running" or "paused");
        AutomationPaused = view.AutomationPaused;
        CoordinatorEnabled = view.Coordinator?.Enabled == true;
        var coordinatorSessionId = view.Coordinator?.SessionId;
        // An explicit coordinator SessionId wins; without one, the first session with the
        // coordinator role is used.
        var coordinatorSession = coordinatorSessionId is { Length: > 0 }
            ? view.Sessions.FirstOrDefault(s => s.Id == coordinatorSessionId)
            : view.Sessions.FirstOrDefault(s => s.Role == "coordinator");
        var coordinatorIndicator = coordinatorSession is null ? null : indicators.For(coordinatorSession);
        CoordinatorIndicator = coordinatorIndicator is { Kind: not "idle" } ? coordinatorIndicator : null;
        // One run per flow path: paused beats running, which beats any other state, and ties go to
        // the latest StartedAt. Example: a paused run from 09:00 is chosen over a running one from
        // 10:00.
        flowRuns = view.Flows
            .GroupBy(f => f.FlowPath, AdePaths.PathComparer)
            .ToDictionary(g => g.Key, g => g
                    .OrderByDescending(r => r.State == "paused")
                    .ThenByDescending(r => r.State == "running")
                    .ThenByDescending(r => r.StartedAt)
                    .First(), AdePaths.PathComparer);
        // The first session per flow path wins, in the order of view.Sessions.
        flowSessions = view.Sessions
            .Where(s => !string.IsNullOrEmpty(s.FlowPath))
            .GroupBy(s => s.FlowPath, AdePaths.PathComparer)
            .ToDictionary(g => g.Key, g => g.First(), AdePaths.PathComparer);
        // The items are copied to an array because AddOrUpdate changes the cache inside the loop.
        foreach (var item in flowItems.Items.ToArray())
        {
            var indicator = FlowIndicator(item.Tab.Id);
            if (item.Indicator != indicator)
            {
                flowItems.AddOrUpdate(item with { Indicator = indicator });
            }
        }
    }

    /// <summary>
    /// Must run before Apply and UpdateIndicator for a project, because root filters what they
    /// accept.
    /// </summary>
    internal void Select(string project)
    {
        CloseCatalog();
        root = project;
        flowRuns.Clear();
        flowSessions.Clear();
        ActiveFlowsCount = 0;
        AutomationPaused = false;
        CoordinatorEnabled = false;
        CoordinatorIndicator = null;
        CoordinatorSessions.Clear();
        this.RaisePropertyChanged(nameof(HasCoordinatorSessions));
        Sessions.Clear();
        flowItems.Clear();
        Waiting.Clear();
        this.RaisePropertyChanged(nameof(WaitingTitle));
        // With no such directory the lists stay empty, catalog stays null and Read does nothing;
        // Fault is not set.
        if (!Directory.Exists(root)) return;
        try
        {
            var source = catalog = new(root);
            // Throttle waits for 80 ms without events, so a burst of file changes gives one
            // Refresh, and ObserveOn moves that call to the main thread where the collections
            // live.
            changes = ReactiveUI.Primitives.LinqExtensions.ObserveOn(
                    Observable.FromEvent(h => source.Changed += h, h => source.Changed -= h)
                        .Throttle(TimeSpan.FromMilliseconds(80)),
                    RxSchedulers.MainThreadScheduler)
                .Subscribe(__ => _ = Refresh(source));
            // Initial listing; later ones come from change events.
            _ = Refresh(source);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Fault = error.Message;
        }
    }

    /// <summary>
    /// Lists files on the thread pool, then applies them only if this catalog is still open and no
    /// newer Refresh has started.
    /// </summary>
    private async Task Refresh(FlowCatalog source)
    {
        var current = ++refresh;
        try
        {
            var files = await Task.Run(source.List);
            if (!ReferenceEquals(catalog, source) || current != refresh) return;
            // EditDiff with record equality changes only items that differ, so unchanged flows
            // raise no events.
            flowItems.EditDiff(
                files.Select(file => RailItem.Flow(root, file) with
                {
                    IsActive = active == new TabKey("flow", file),
                    Indicator = FlowIndicator(file),
                }),
                EqualityComparer<RailItem>.Default);
            Fault = "";
            // Raised only after a successful listing, with the catalog that produced it.
            FilesChanged?.Invoke(source);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Errors from a catalog already closed or replaced are dropped.
            if (ReferenceEquals(catalog, source)) Fault = error.Message;
        }
    }

    /// <summary>
    /// Combines the chosen run and the indicator of the flow's session; either may be null when the
    /// path has no entry.
    /// </summary>
    private SessionIndicator FlowIndicator(string path)
        => SessionIndicator.FromFlow(
            flowRuns.TryGetValue(path, out var run) ? run : null,
            flowSessions.TryGetValue(path, out var session) ? indicators.For(session) : null);

    /// <summary>
    /// Does nothing when the flow file is not listed yet.
    /// </summary>
    private void UpdateFlowIndicator(string path)
    {
        var item = flowItems.Lookup(path);
        if (!item.HasValue) return;
        var indicator = FlowIndicator(path);
        if (item.Value.Indicator != indicator) flowItems.AddOrUpdate(item.Value with { Indicator = indicator });
    }

    /// <summary>
    /// Returns a completed task when no catalog is open, for example before Select or for a missing
    /// directory.
    /// </summary>
    internal Task Read(FlowTabViewModel tab) => catalog is null ? Task.CompletedTask : tab.Refresh(catalog);

    public void Dispose()
    {
        CloseCatalog();
        flowBinding.Dispose();
        flowItems.Dispose();
    }

    /// <summary>
    /// Disposing the subscription first stops new refreshes; setting catalog to null makes any
    /// Refresh still running fail its ReferenceEquals check and drop its result.
    /// </summary>
    private void CloseCatalog()
    {
        changes?.Dispose();
        catalog?.Dispose();
        catalog = null;
    }
}
