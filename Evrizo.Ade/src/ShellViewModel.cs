/*
 * Runs one shell window. It restores the saved workspace tabs, connects the host link to the
 * repository the window routes to, and pushes each project snapshot into the rail and the open
 * tabs. It also sends user commands back through the link. The `generation` counter acts as an
 * epoch: `Watch`, `Lost`, `Connected`, `Stop` and `Dispose` each bump it, and async work captures
 * it beforehand so that replies arriving after a reconnect, stop or disposal are dropped. The
 * usual order is constructor, then `Start` or `SelectProject` (which rebuilds tabs and calls
 * `Watch`), then the link's `Connected` event, which lists the project, applies the view and
 * activates a tab.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reactive;
using Evrizo.Ade.Coordinator;
using Evrizo.Ade.Flows;
using Evrizo.Infrastructure.Local;
using Evrizo.Shared.Ade;
using ReactiveUI;
using Serilog;

namespace Evrizo.Ade;

/// <summary>
/// Disposal unhooks the link events and disposes every tab type that holds resources, along with
/// the history and the rail.
/// </summary>
public sealed class ShellViewModel : ReactiveObject, IDisposable
{
    private readonly ILogger log;
    private readonly AdePaths paths;
    private readonly IShellLink link;
    private readonly IWorkspaceStore workspaceStore;
    public WorkspaceTabs Workspace { get; }
    // The ADE data root this instance reads and writes.
    internal string StateRoot { get; }
    // True when the ADE data root is an isolated sandbox.
    internal bool Isolated { get; }
    /// <summary>
    /// Shared with the rail and with session, flow and coordinator tabs, so that activity any of
    /// them reports shows up as a rail indicator.
    /// </summary>
    private readonly SessionIndicators indicators = new();
    private TabViewModel active;
    private bool visible;
    private bool connected;
    private bool stopped;
    private bool disposed;
    /// <summary>
    /// Bumped by `Watch`, `Lost`, `Connected`, `Stop` and `Dispose`. A captured copy that no longer
    /// matches means the connection changed while a reply was pending.
    /// </summary>
    private int generation;
    private ProjectView? snapshot;
    private string connection = AdeText.Get("ConnectingToHost");
    /// <summary>
    /// Starts at -1, which `generation` never equals, so the first view that carries providers
    /// triggers a catalog refresh.
    /// </summary>
    private int refreshGeneration = -1;
    /// <summary>
    /// Ids are only ever added here, so each provider connection id is refreshed at most once in
    /// this view model's lifetime, even across reconnections.
    /// </summary>
    private readonly HashSet<string> refreshedConnections = [];
    public ObservableCollection<TabViewModel> Tabs { get; } = [];
    public DesktopPolicy Policy { get; }
    public RailViewModel Rail { get; }
    /// <summary>
    /// Empty when no project folder is open. Commands that need a project return early in that
    /// case.
    /// </summary>
    public string Root => Workspace.Project ?? "";
    // Commands without an open project are routed to the user's profile folder.
    private string RoutingRoot => Root.Length > 0 ? Root : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    public string ProjectName => Root.Length == 0 ? AdeText.Get("OpenFolder") : new DirectoryInfo(Root).Name;
    /// <summary>
    /// Session tabs show the connection message themselves through `ConnectionStatus`, so the
    /// banner is hidden while one is active.
    /// </summary>
    public bool ShowConnectionBanner => ConnectionMessage.Length > 0 && ActiveTab is not SessionTabViewModel;
    public string ConnectionMessage { get => connection; private set => this.RaiseAndSetIfChanged(ref connection, value); }
    /// <summary>
    /// Computed from `connected` but only announced from `Status`, so callers change `connected`
    /// before calling `Status`.
    /// </summary>
    public bool CanStopHost => connected;
    public bool CanConnectHost { get; private set; }
    public TabViewModel ActiveTab { get => active; private set => this.RaiseAndSetIfChanged(ref active, value); }
    public ProjectView? Snapshot { get => snapshot; private set => this.RaiseAndSetIfChanged(ref snapshot, value); }
    /// <summary>
    /// The rounds from the latest accepted view. `Status` empties them whenever the window is
    /// disconnected.
    /// </summary>
    private string[] activeRounds = [];
    private readonly HistoryViewModel history;
    public ReactiveCommand<Unit, Unit> NewSession { get; }
    public ReactiveCommand<Unit, Unit> NewFlow { get; }
    public ReactiveCommand<Unit, Unit> OpenCoordinator { get; }
    public ReactiveCommand<Unit, Unit> ToggleCoordinator { get; }
    public ReactiveCommand<Unit, Unit> OpenActiveFlows { get; }
    public ReactiveCommand<TabViewModel, Unit> CloseTab { get; }
    public ReactiveCommand<Unit, Unit> OpenHistory { get; }
    public ReactiveCommand<Unit, Unit> OpenSettings { get; }
    public ReactiveCommand<TabViewModel, Unit> SelectTab { get; }
    public ReactiveCommand<Unit, Unit> StopHost { get; }
    public ReactiveCommand<Unit, Unit> StartHost { get; }
    public ReactiveCommand<Unit, Unit> Exit { get; }
    public string EmptyMessage => Root.Length == 0 ? AdeText.Get("OpenAProjectFolder") : AdeText.Get("OpenASessionOrCreateA");
    public SessionTabViewModel? ActiveSession => ActiveTab as SessionTabViewModel;
    public bool ShowEmptyMessage => ActiveTab == null;
    // Forwarded from the host link when a repository requires a paired desktop.
    public event Action<string>? PairedDesktopRequired;
    public event Action? ExitRequested;

    /// <summary>
    /// The workspace is restored before `Policy` is built because the policy takes it. Each link
    /// subscription made here is removed again in `Dispose`.
    /// </summary>
    public ShellViewModel(AdePaths paths, IShellLink link, IAutostart autostart, IWorkspaceStore workspaceStore, ILogger log)
    {
        this.log = log;
        this.link = link;
        this.paths = paths;
        StateRoot = paths.Root;
        Isolated = paths.Isolated;
        this.workspaceStore = workspaceStore;
        Workspace = workspaceStore.Restore();
        Policy = new(Workspace, autostart);
        Rail = new(OpenItem, indicators);
        // Indicator changes from any tab are mirrored onto the rail.
        indicators.Changed += Rail.UpdateIndicator;
        // A completed flow's file change takes effect immediately, not only the next time a tab opens.
        Rail.FilesChanged += catalog => { foreach (var tab in Tabs.OfType<FlowTabViewModel>()) tab.Refresh(catalog); };
        link.Lost += Lost;
        link.Connected += Connected;
        link.Snapshot += Apply;
        link.PairedDesktopRequired += Paired;
        NewSession = ReactiveCommand.CreateFromTask(New);
        NewFlow = ReactiveCommand.CreateFromTask(CreateFlowAsync);
        // Without an open project the coordinator and active-flows commands complete without doing
        // anything.
        OpenCoordinator = ReactiveCommand.CreateFromTask(() => Root.Length == 0 ? Task.CompletedTask : Open(new TabKey("coordinator", Root)));
        ToggleCoordinator = ReactiveCommand.CreateFromTask(ToggleCoordinatorAsync);
        OpenActiveFlows = ReactiveCommand.CreateFromTask(() => Root.Length == 0 ? Task.CompletedTask : Open(new TabKey("active-flows", Root)));
        CloseTab = ReactiveCommand.CreateFromTask<TabViewModel>(Close);
        // `history` must exist before `OpenHistory` reads its key. `Create` returns this same
        // instance for the "history" tab kind rather than building a new one.
        history = new(SearchRequest, OpenSaved);
        OpenHistory = ReactiveCommand.CreateFromTask(() => Open(history.Key));
        OpenSettings = ReactiveCommand.CreateFromTask(() => Open(new TabKey("settings", "settings")));
        SelectTab = ReactiveCommand.CreateFromTask<TabViewModel>(tab => Open(tab.Key));
        StopHost = ReactiveCommand.CreateFromTask(Stop);
        StartHost = ReactiveCommand.Create(Watch);
        // The host is stopped before exit only when the desktop policy asks for it.
        Exit = ReactiveCommand.CreateFromTask(async () =>
        {
            if (Policy.StopOnExit) await Stop();
            ExitRequested?.Invoke();
        });
    }

    /// <summary>
    /// A null argument falls back to the project the restored workspace already holds.
    /// </summary>
    public void Start(string project) => SelectProject(project ?? Root);

    /// <summary>
    /// A path that no longer exists sets a rail fault and leaves the workspace untouched. An empty
    /// path clears the project, and the window then routes to the user profile folder.
    /// </summary>
    public void SelectProject(string path)
    {
        if (path.Length > 0 && !Directory.Exists(path))
        {
            Rail.Fault = AdeText.Get("ProjectFolderUnavailable");
            return;
        }
        // The path is normalised so later comparisons match. For example, a relative "repo\"
        // becomes the absolute folder path with no trailing separator.
        Workspace.Select(path.Length == 0 ? "" : Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)));
        Snapshot = null;
        // Tabs that own resources are disposed before the list is cleared, because their instances
        // are not reused for the new project.
        foreach (var tab in Tabs.OfType<SettingsViewModel>()) tab.ProviderSettings.Dispose();
        foreach (var tab in Tabs.OfType<FlowTabViewModel>()) tab.Dispose();
        foreach (var tab in Tabs.OfType<CoordinatorTabViewModel>()) tab.Dispose();
        Tabs.Clear();
        Rail.Select(Root);
        // Tabs are rebuilt from the persisted keys, in the workspace's order.
        foreach (var key in Workspace.Tabs) Tabs.Add(Create(key));
        var selected = Workspace.Active;
        // If the stored active key matches no rebuilt tab, nothing is selected and the empty
        // message shows.
        Select(selected == null ? null : Tabs.FirstOrDefault(t => t.Key == selected));
        this.RaisePropertyChanged(nameof(Root));
        this.RaisePropertyChanged(nameof(ProjectName));
        this.RaisePropertyChanged(nameof(EmptyMessage));
        Save();
        // Reconnects the host link to the newly selected routing root.
        Watch();
    }

    // Connects the host link to the repository this window routes its commands to.
    private void Watch()
    {
        // Bumping first makes any reply still pending from the previous connection look stale.
        generation++;
        connected = stopped = false;
        Status(AdeText.Get("ConnectingToHost"));
        link.Watch(RoutingRoot);
    }

    private void Lost(string message)
    {
        // After a user stop or disposal, a lost-connection event must not replace the stop status
        // or re-enable anything.
        if (stopped || disposed) return;
        generation++;
        connected = false;
        // Passing `true` enables `StartHost`, so the user can reconnect.
        Status(message, true);
    }

    private void Paired(string desktop) => PairedDesktopRequired?.Invoke(desktop);

    /// <summary>
    /// An event handler running as async void. `SendAsync` turns link failures into error replies,
    /// so the awaits here do not throw on a failed send.
    /// </summary>
    private async void Connected()
    {
        var epoch = ++generation;
        connected = true;
        stopped = false;
        // Cleared so the revision check in `Apply` accepts whatever revision the new connection
        // reports first.
        Snapshot = null;
        // A catalog already fetched in this window is requested again on this connection too.
        foreach (var settings in Tabs.OfType<SettingsViewModel>()) settings.ProviderSettings.InvalidateCatalog();
        // Captured before the list reply so that session tabs open at connect time, and gone from
        // the host, can be pruned afterwards.
        var preserved = Tabs.OfType<SessionTabViewModel>().ToArray();
        Status("");
        foreach (var tab in Tabs.OfType<SessionTabViewModel>()) tab.Reconnected();
        foreach (var tab in Tabs.OfType<FlowTabViewModel>()) tab.Reconnected();
        foreach (var tab in Tabs.OfType<CoordinatorTabViewModel>()) tab.Reconnected();
        // With no project there is nothing to list; the active tab is activated anyway.
        if (Root.Length == 0) { await Activate(); return; }
        var reply = await Send(new AdeCommand(Root, "list"));
        // Another connect, loss, stop or disposal happened while the list was pending, so this
        // reply is ignored.
        if (generation != epoch) return;
        if (reply.Error is { } error) Rail.Fault = error;
        if (reply.View is { } view)
        {
            Apply(view);
            // `Apply` may have kept a newer snapshot or rejected this view for another repository,
            // so pruning uses whichever view is now current.
            RemoveMissingTabs(preserved, Snapshot ?? view);
        }
        // A project with no tabs left gets a fresh session.
        if (Tabs.Count == 0) await New(); else await Activate();
    }

    /// <summary>
    /// Views are ignored while disconnected, after disposal, or when they belong to a repository
    /// other than the routing root.
    /// </summary>
    private void Apply(ProjectView view)
    {
        if (!connected || disposed || !AdePaths.PathComparer.Equals(view.Project, RoutingRoot)) return;
        // Revisions never go backwards. Holding revision 5, a view with revision 4 is dropped,
        // while another view with revision 5 is accepted.
        if (Snapshot is { } existing && existing.Revision > view.Revision) return;
        Snapshot = view;
        // Every repository's provider state arrives with this one project view, so the full
        // catalog set is fetched once per connection, here and nowhere else.
        if (view.Providers is { } providers && refreshGeneration != generation)
        {
            refreshGeneration = generation;
            // Runs unawaited. It checks the epoch itself and stops if the connection changes.
            _ = RefreshProviderCatalogsAsync(providers, generation);
        }
        activeRounds = view.ActiveRounds;
        Rail.Apply(view);
        // Only session tabs that have already received state are candidates, so a tab still
        // waiting for its first state is not pruned.
        var delivered = Tabs.OfType<SessionTabViewModel>().Where(tab => tab.State != null);
        // Pruning can remove the active tab. The replacement selected by `RemoveTab` then needs
        // activating.
        if (RemoveMissingTabs(delivered, view)) _ = Activate();
        foreach (var tab in Tabs) Update(tab);
        // The active tab reloads its content against the new snapshot.
        if (ActiveTab is SessionTabViewModel session) _ = session.LoadAsync();
        if (ActiveTab is FlowTabViewModel flow) _ = flow.LoadActiveAsync();
        if (ActiveTab is CoordinatorTabViewModel coordinator) _ = coordinator.LoadActiveAsync();
    }

    /// <summary>
    /// Refreshes connections one after another. A failed reply is only logged and still marks its
    /// id as done, so it is not retried on a later connection.
    /// </summary>
    private async Task RefreshProviderCatalogsAsync(ProviderState providers, int epoch)
    {
        // One connection rejecting a credential or timing out must not hide another's catalog.
        foreach (var connection in providers.Connections)
        {
            // Checked before each send and after each reply, so a reconnect mid-loop abandons the
            // rest of the list.
            if (epoch != generation) return;
            if (refreshedConnections.Contains(connection.Id)) continue;
            var command = new AdeCommand(RoutingRoot, "provider-refresh")
            {
                Connection = connection.Id,
                AccessVersion = connection.AccessVersion
            };
            var reply = await Send(command);
            if (epoch != generation) return;
            refreshedConnections.Add(connection.Id);
            if (reply.Error != null) log.Warning("Startup catalog refresh failed for provider connection {ConnectionId}", connection.Id);
        }
    }

    /// <summary>
    /// Pushes the parts of the current snapshot each tab kind needs. With no snapshot, most tabs
    /// receive nothing, and a flow tab receives a null run.
    /// </summary>
    private void Update(TabViewModel tab)
    {
        if (tab is SessionTabViewModel session && Snapshot?.Sessions.FirstOrDefault(s => s.Id == tab.Key.Id) is { } view) session.Apply(view);
        if (tab is SessionTabViewModel current && Snapshot?.Providers is { } providers) current.UpdateProviders(providers);
        if (tab is FlowTabViewModel flow)
        {
            ProjectView? latest = Snapshot;
            FlowRunView? run;
            if (latest == null)
            {
                run = null;
            }
            else
            {
                IEnumerable<FlowRunView> matching = latest.Flows.Where(f => AdePaths.PathComparer.Equals(f.FlowPath, flow.FlowPath));
                // Paused runs win, then running ones, then the latest start. For example, a
                // finished run started later loses to a running run started earlier.
                run = matching.OrderByDescending(r => r.State == "paused")
                    .ThenByDescending(r => r.State == "running")
                    .ThenByDescending(r => r.StartedAt).FirstOrDefault();
            }
            // A flow's agent session is matched by the same flow path.
            SessionView? agent = Snapshot?.Sessions.FirstOrDefault(s => AdePaths.PathComparer.Equals(s.FlowPath, flow.FlowPath));
            flow.ApplyRun(run);
            flow.ApplyAgentSession(agent, Snapshot?.Providers);
            if (Snapshot is { } project) flow.ApplyAutomation(project.Triggers, project.FlowWatches);
        }
        if (tab is ActiveFlowsTabViewModel actives && Snapshot is { } projectView) actives.Apply(projectView);
        if (tab is CoordinatorTabViewModel coordinator && Snapshot is { } repository) coordinator.Apply(repository);
        // Settings tabs get the active rounds even when there is no snapshot, which keeps them
        // empty while disconnected.
        if (tab is SettingsViewModel settings) { settings.UpdateRounds(activeRounds); if (Snapshot?.Providers is { } state) settings.ProviderSettings.Apply(state); }

    }

    /// <summary>
    /// Callers set `connected` before calling this, since the round clearing and the `CanStopHost`
    /// notification both read it.
    /// </summary>
    private void Status(string message, bool canConnect = false)
    {
        CanConnectHost = canConnect;
        ConnectionMessage = message;
        this.RaisePropertyChanged(nameof(CanStopHost));
        this.RaisePropertyChanged(nameof(CanConnectHost));
        // While disconnected, no settings surface reports any round as active.
        if (!connected)
        {
            activeRounds = [];
            foreach (var tab in Tabs.OfType<SettingsViewModel>()) tab.UpdateRounds([]);
        }
        this.RaisePropertyChanged(nameof(ShowConnectionBanner));
        // On connect, `message` is empty, which clears each tab's own status line.
        foreach (var tab in Tabs.OfType<SessionTabViewModel>()) tab.ConnectionStatus = message;
        foreach (var tab in Tabs.OfType<FlowTabViewModel>()) tab.ConnectionStatus = message;
        foreach (var tab in Tabs.OfType<CoordinatorTabViewModel>()) tab.ConnectionStatus = message;
    }

    // A flow tab's commands go through this window's connection; its agent log is found in the ADE data root.
    private FlowTabHost CreateFlowHost() => new(Root, Send, Watch, indicators)
    {
        AgentLogPath = paths.ExecutionLog,
        OpenProviders = OpenProvidersAsync
    };

    /// <summary>
    /// Builds a tab for a persisted or requested key. An unknown kind throws
    /// `InvalidDataException`. `Update` runs immediately so a new tab shows the current snapshot
    /// without waiting for the next one.
    /// </summary>
    private TabViewModel Create(TabKey key)
    {
        TabViewModel tab = key.Kind switch
        {
            "session" => new SessionTabViewModel(Root, key.Id, Send, Watch, indicators)
            {
                AgentLogPath = paths.ExecutionLog,
                OpenProviders = OpenProvidersAsync,
                ConnectionStatus = ConnectionMessage
            },
            "file" => new TextFileTabViewModel(key, log),
            "flow" => new FlowTabViewModel(key.Id, CreateFlowHost()) { ConnectionStatus = ConnectionMessage },
            "active-flows" => new ActiveFlowsTabViewModel(Root, Send, path => Open(new TabKey("flow", path))),
            "coordinator" => new CoordinatorTabViewModel(CreateFlowHost(), path => Open(new TabKey("flow", path)), sid => Open(new TabKey("session", sid))) { ConnectionStatus = ConnectionMessage },
            "history" => history,
            "settings" => new SettingsViewModel(this, Policy),
            _ => throw new InvalidDataException(AdeText.Get("UnknownTabType"))
        };
        Update(tab);
        return tab;
    }

    /// <summary>
    /// The previous tab is deactivated before the change, and the new tab is only marked active
    /// after the dependent properties and the rail highlight are updated.
    /// </summary>
    private void Select(TabViewModel? tab)
    {
        if (ActiveTab != null) ActiveTab.IsActive = false;
        ActiveTab = tab;
        this.RaisePropertyChanged(nameof(ActiveSession));
        Rail.Highlight(tab?.Key);
        this.RaisePropertyChanged(nameof(ShowConnectionBanner));
        this.RaisePropertyChanged(nameof(ShowEmptyMessage));
        if (tab != null) tab.IsActive = true;
    }

    /// <summary>
    /// Captures `Root` so that a reply landing after a project switch does not open the session in
    /// the other project.
    /// </summary>
    private async Task New()
    {
        var project = Root;
        if (project.Length == 0) return;
        var reply = await Send(new AdeCommand(project, "new"));
        // No tab opens when the host returned no id, for example on an error reply.
        if (project == Root && reply.Id is { } id) await Open(new TabKey("session", id));
    }

    // Creates a flow and opens it as a tab once the host returns its path.
    private async Task CreateFlowAsync()
    {
        var project = Root;
        if (project.Length == 0) return;
        var reply = await Send(new AdeCommand(project, "flow-create"));
        if (reply.Error is { } error)
        {
            Rail.Fault = error;
            return;
        }
        // A flow with an empty path, or one created for a project no longer shown, is not opened.
        if (project == Root && reply.FlowPath is { Length: > 0 } path) await Open(new TabKey("flow", path));
    }

    // Flips the coordinator's enabled state and persists it through coordinator-update.
    private async Task ToggleCoordinatorAsync()
    {
        var project = Root;
        if (project.Length == 0) return;
        var current = Snapshot?.Coordinator;
        var update = new CoordinatorView(project, !(current?.Enabled ?? false))
        {
            CheckInSpec = current?.CheckInSpec ?? "",
            Instructions = current?.Instructions ?? "",
            Memory = current?.Memory ?? ""
        };
        var reply = await Send(new AdeCommand(project, "coordinator-update") { CoordinatorConfig = update });
        if (reply.Error is { } error) Rail.Fault = error;
    }

    /// <summary>
    /// The tab is removed and the workspace saved before any await. A closed session is then
    /// offered to the host for discarding, using the project captured before removal.
    /// </summary>
    private async Task Close(TabViewModel tab)
    {
        if (!Tabs.Contains(tab)) return;
        var wasActive = ActiveTab == tab;
        var project = Root;
        RemoveTab(tab);
        Save();
        if (wasActive) await Activate();
        if (tab.Key.Kind == "session") await Send(new AdeCommand(project, "discard-empty") { Session = tab.Key.Id });
    }

    /// <summary>
    /// The workspace tab list and `Tabs` must stay in the same order, since one index is used for
    /// both. Moving index 0 to 2 in [a,b,c] gives [b,c,a] in each.
    /// </summary>
    public void MoveTab(TabViewModel source, TabViewModel target)
    {
        var from = Tabs.IndexOf(source);
        var to = Tabs.IndexOf(target);
        if (from < 0 || to < 0 || from == to) return;
        Workspace.Tabs.RemoveAt(from);
        Workspace.Tabs.Insert(to, source.Key);
        Tabs.Move(from, to);
        Save();
    }

    /// <summary>
    /// After closing the key, the workspace decides the next active key. If that key matches no
    /// tab, nothing is selected.
    /// </summary>
    private void RemoveTab(TabViewModel tab)
    {
        if (tab is SettingsViewModel settings) settings.ProviderSettings.Dispose();
        if (tab is FlowTabViewModel flow) flow.Dispose();
        if (tab is CoordinatorTabViewModel coordinator) coordinator.Dispose();
        Workspace.Close(tab.Key);
        Tabs.Remove(tab);
        if (ActiveTab == tab) Select(Tabs.FirstOrDefault(t => t.Key == Workspace.Active));
    }

    /// <summary>
    /// Returns true only when the removal changed the active tab, which tells the caller to
    /// activate the replacement.
    /// </summary>
    private bool RemoveMissingTabs(IEnumerable<SessionTabViewModel> candidates, ProjectView view)
    {
        var remaining = view.Sessions.Select(s => s.Id).ToHashSet();
        // Tabs the user already closed are skipped.
        var missing = candidates.Where(tab => !remaining.Contains(tab.Key.Id) && Tabs.Contains(tab)).ToArray();
        if (missing.Length == 0) return false;
        var selected = ActiveTab;
        foreach (var tab in missing) RemoveTab(tab);
        Save();
        return ActiveTab != selected;
    }

    // Archives a session of the open project; a reply that lands after the user switched
    // repositories is dropped.
    public async Task DeleteSessionAsync(string project, TabKey key)
    {
        if (key.Kind != "session" || !AdePaths.PathComparer.Equals(project, Root)) return;
        var epoch = generation;
        var reply = await Send(new AdeCommand(project, "archive") { Session = key.Id });
        if (!AdePaths.PathComparer.Equals(project, Root)) return;
        if (reply.Error is { } error) Rail.Fault = error;
        else if (generation == epoch && reply.View != null) { Rail.Fault = ""; Apply(reply.View); }
    }

    // Opens a project-relative message link in a preview tab.
    public Task OpenFileAsync(string path, Func<string[], Task<string?>>? choose = null) =>
        WithReplyFileAsync(path, choose, OpenPreviewAsync);

    // Shared by every message-link action. Runs the action on the file the link resolves to;
    // a failure to perform it is reported on the rail and logged.
    internal async Task WithReplyFileAsync(string path, Func<string[], Task<string?>>? choose, Func<string, Task> action)
    {
        try
        {
            if (await ResolveReplyFileAsync(path, choose) is { } selected) await action(selected);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.ComponentModel.Win32Exception)
        {
            Rail.Fault = AdeText.Format("FileActionFailed", path, error.Message);
            log.Warning(error, "ADE file action failed: {FileName}", path);
        }
    }

    // The one file a message link resolves to. A path with several candidates asks which one was
    // meant; with none, or when the chooser is cancelled or the tab changed meanwhile, there is nothing to open.
    private async Task<string?> ResolveReplyFileAsync(string path, Func<string[], Task<string?>>? choose)
    {
        var project = RoutingRoot;
        var origin = ActiveTab;
        // The agent id of the origin tab's session selects which execution log to check.
        string? agentId = (origin as SessionTabViewModel)?.State?.AgentId ?? (origin as FlowTabViewModel)?.AgentSession?.State?.AgentId ?? (origin as CoordinatorTabViewModel)?.AgentSession?.State?.AgentId;
        var executionLog = path == "execution.log" ? paths.ExecutionLog(agentId) : null;
        // An identical project file always wins over the session's own log, even for execution.log.
        var candidates = File.Exists(executionLog) && !File.Exists(Path.Combine(project, path))
            ? new[] { executionLog! }
            : await ReplyFilePath.Candidates(path, project);
        // Rechecked after the await, since the window or tab may have changed while candidates
        // were gathered.
        if (disposed || origin != ActiveTab || project != RoutingRoot) return null;
        if (candidates.Length == 0)
        {
            Rail.Fault = AdeText.Format("FileNotInProject", path);
            log.Warning("ADE file link not found: {FileName} in {Project}", path, project);
            return null;
        }
        // A single candidate is taken directly. Several need the chooser, and without one nothing
        // opens.
        var selected = candidates.Length == 1 ? candidates[0] : choose == null ? null : await choose(candidates);
        return disposed || origin != ActiveTab || project != RoutingRoot ? null : selected;
    }

    // History's search request, routed to the repository this window is showing. A cancelled
    // query propagates instead of being reported as a lost connection.
    private Task<CommandReply> SearchRequest(string query, bool all, CancellationToken ct) =>
        SendAsync(new AdeCommand(RoutingRoot, "history") { Text = query, AllProjects = all }, ct);

    /// <summary>
    /// An open preview whose path compares equal is reused with its own key, so a differently cased
    /// path does not create a second tab.
    /// </summary>
    private async Task OpenPreviewAsync(string fullPath)
    {
        var open = Tabs.OfType<TextFileTabViewModel>().FirstOrDefault(tab => AdePaths.PathComparer.Equals(tab.Key.Id, fullPath));
        await Open(open?.Key ?? new TabKey("file", fullPath));
    }

    /// <summary>
    /// A missing tab is created and appended at the end. The workspace records the key, the state
    /// is saved, and then the tab is activated.
    /// </summary>
    private async Task Open(TabKey key)
    {
        var tab = Tabs.FirstOrDefault(t => t.Key == key);
        if (tab == null)
        {
            tab = Create(key);
            Tabs.Add(tab);
        }
        Workspace.Open(key);
        Select(tab);
        Save();
        await Activate();
    }

    /// <summary>
    /// Activation work is skipped while disconnected, except for the rail read of a flow. Focus is
    /// reported only after the active tab has loaded.
    /// </summary>
    private async Task Activate()
    {
        if (connected && ActiveTab == history) await history.Refresh();
        if (connected && ActiveTab is SettingsViewModel settings) await settings.ProviderSettings.LoadCatalogAsync();
        if (ActiveTab is FlowTabViewModel flow)
        {
            await Rail.Read(flow);
            if (connected) await flow.ActivateAsync();
        }
        if (!connected) return;
        if (ActiveTab is ActiveFlowsTabViewModel actives) await actives.LoadRecentAsync();
        if (ActiveTab is CoordinatorTabViewModel coordinator) await coordinator.ActivateAsync();
        if (ActiveTab is SessionTabViewModel session)
        {
            await Send(session.Command("open"));
            // The user may have switched tabs while "open" was pending, so the load is skipped if
            // this tab is no longer active.
            if (ActiveTab == session) await session.LoadAsync();
        }
        await Focus();
    }

    // Opening a history row brings up the session it was restored into — possibly in a different
    // repository than the one this window is showing, which is then selected first.
    private async Task OpenSaved(SavedSession session)
    {
        var epoch = generation;
        var reply = await Send(new AdeCommand(session.Project, "restore") { Session = session.Id });
        if (generation != epoch) return;
        if (reply.Error is { } error) { Rail.Fault = error; return; }
        // Switching repositories rebuilds tabs and reconnects, so the reply view is applied only
        // when staying in the same repository.
        if (!AdePaths.PathComparer.Equals(session.Project, Root)) SelectProject(session.Project);
        else if (reply.View is { } view) Apply(view);
        // If the switch failed because the folder is missing, `Root` still differs and no tab
        // opens.
        if (AdePaths.PathComparer.Equals(session.Project, Root)) await Open(new TabKey("session", session.Id));
    }

    /// <summary>
    /// Opens the item's tab, then, for attention items, moves to the row that needs attention
    /// within that tab.
    /// </summary>
    private async Task OpenItem(RailItem item)
    {
        // An attention item from another repository switches this window to that repository first.
        if (item.Attention is { } target && !AdePaths.PathComparer.Equals(target.Project, Root)) SelectProject(target.Project);
        await Open(item.Tab);
        if (item.Attention is not { } row) return;
        // The jump happens only if the opened tab is still active and is the one the item names.
        if (ActiveTab is SessionTabViewModel session && session.Key == item.Tab) await session.JumpAsync(row.Row);
        else if (ActiveTab is FlowTabViewModel flow && flow.Key == item.Tab) await flow.RevealAttentionAsync(row);
        else if (ActiveTab is CoordinatorTabViewModel coordinator && coordinator.Key == item.Tab) await coordinator.JumpAsync(row.Row);
    }

    // Coordinator items open the coordinator tab, flow items their flow, everything else its session.
    public Task OpenAttention(Attention item) =>
        OpenItem(new RailItem(
            item.IsCoordinator ? new TabKey("coordinator", item.Project) :
                !string.IsNullOrEmpty(item.FlowPath) ? new TabKey("flow", item.FlowPath) : new TabKey("session", item.Session),
            "", item));

    // Reports which session or flow this window is showing while it is visible.
    private Task<CommandReply> Focus() => Send(new AdeCommand(RoutingRoot, "focus")
    {
        Key = link.ClientId,
        Session = visible && ActiveTab?.Key.Kind == "session" ? ActiveTab.Key.Id :
            visible && ActiveTab is CoordinatorTabViewModel { AgentSession: { } agent } ? agent.Key.Id : null,
        FlowPath = visible ? (ActiveTab as FlowTabViewModel)?.FlowPath : null
    });

    /// <summary>
    /// Visibility is stored even while disconnected, and it is reported on the next focus after
    /// reconnecting.
    /// </summary>
    public async Task Show(bool value)
    {
        visible = value;
        if (connected) await Focus();
    }

    /// <summary>
    /// `Open` runs synchronously up to its first await, so the settings tab is already active when
    /// the next line configures it.
    /// </summary>
    private async Task OpenProvidersAsync(string? id)
    {
        var opening = Open(new TabKey("settings", "settings"));
        if (ActiveTab is SettingsViewModel settings) { settings.ShowProviders = true; if (id != null) settings.ProviderSettings.Open(id); }
        await opening;
    }

    // ProviderSettingsViewModel's command and cancellation path, routed to the remote this
    // window is showing rather than the host's own repository.
    internal Task<CommandReply> ProviderCommand(AdeCommand command, CancellationToken ct) =>
        SendAsync(command with { Project = RoutingRoot }, ct);

    private Task<CommandReply> Send(AdeCommand command) => SendAsync(command, CancellationToken.None);

    /// <summary>
    /// While disconnected, an error reply with the current message is returned and the link is not
    /// touched.
    /// </summary>
    private async Task<CommandReply> SendAsync(AdeCommand command, CancellationToken ct)
    {
        if (!connected) return new CommandReply { Error = ConnectionMessage };
        var epoch = generation;
        try { return await link.Send(command, ct); }
        // Cancellation requested by the caller must not read as a lost host: the caller decides
        // what an aborted request means.
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        // Any other failure becomes an ordinary error reply, so no exception escapes into an async void handler.
        catch (Exception error)
        {
            // A failure from an older connection, or one that happens after a user stop, does not
            // mark the current connection lost.
            if (epoch == generation && !stopped) Lost(AdeText.Get("HostDisconnectedPrefix") + error.Message);
            return new CommandReply { Error = ConnectionMessage };
        }
    }

    /// <summary>
    /// `stopped` is set first so loss events raised during shutdown are ignored. The generation
    /// bump drops replies still pending.
    /// </summary>
    private async Task Stop()
    {
        stopped = true;
        connected = false;
        generation++;
        Status(AdeText.Get("StoppingHost"));
        try
        {
            await link.Stop(RoutingRoot);
            Status(AdeText.Get("HostStopped"), true);
        }
        catch (Exception error) { Status(AdeText.Get("HostDisconnectedPrefix") + error.Message, true); }
    }

    /// <summary>
    /// Persists the tab keys, their order and the active key as the workspace holds them.
    /// </summary>
    public void Save() => workspaceStore.Save(Workspace);

    /// <summary>
    /// Safe to call more than once. The generation bump makes any in-flight async work discard its
    /// results.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        generation++;
        link.Connected -= Connected;
        link.Snapshot -= Apply;
        link.Lost -= Lost;
        link.PairedDesktopRequired -= Paired;
        foreach (var tab in Tabs.OfType<SettingsViewModel>()) tab.ProviderSettings.Dispose();
        foreach (var tab in Tabs.OfType<FlowTabViewModel>()) tab.Dispose();
        foreach (var tab in Tabs.OfType<CoordinatorTabViewModel>()) tab.Dispose();
        history.Dispose();
        Rail.Dispose();
    }
}
