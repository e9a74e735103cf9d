/*
 * Turns project views and command replies into bindable state for the coordinator tab, and hosts
 * one embedded SessionTabViewModel for the coordinator's agent conversation. Apply merges pushed
 * views, while ActivateAsync and the command handlers send coordinator-* commands through
 * host.Send and fold each reply back into the same cached state. BindSession is the only place the
 * embedded session is created and assigned, and the PropertyChanged hook moves with it. Edits to
 * the brief fields set a dirty flag, so incoming views stop overwriting them until a save or
 * toggle succeeds.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using Evrizo.Shared.Ade;
using ReactiveUI;

namespace Evrizo.Ade.Coordinator;

/// <summary>A flow the coordinator watches (flow path relative to the project root).</summary>
public sealed record WatchedFlowItem(string FlowPath, string Name, string PolicyLabel);

/// <summary>A conversation started under the coordinator's delegation.</summary>
public sealed record DelegatedSessionItem(string SessionId, string Title, string State);

/// <summary>
/// The coordinator — a persistent, special session that orchestrates a project: it checks in on a
/// schedule, watches flows, runs work and delegates to normal sessions. ADE is a viewer for it: the
/// shell (enable / instructions / watches / status) lives here, while the agent conversation reuses
/// the same <see cref="SessionTabViewModel"/> a regular session uses and flows over the same wire.
/// There is exactly one coordinator per project.
/// </summary>
public sealed class CoordinatorTabViewModel : TabViewModel, IDisposable
{
    private readonly FlowTabHost host;
    /// <summary>
    /// Both openers come from the caller; openSession falls back to a no-op in the constructor, so
    /// OpenSessionCommand always has a delegate to run.
    /// </summary>
    private readonly Func<string, Task> openFlow;           // opens a watched flow's tab
    private readonly Func<string, Task> openSession;        // opens a delegated session's tab

    /// <summary>
    /// Last CoordinatorView from Apply or a command reply; while null, IsEnabled is false and there
    /// is no next check-in.
    /// </summary>
    private CoordinatorView? state;
    /// <summary>
    /// Cached so that BindSession can seed a newly created session immediately, but only when the
    /// ids match.
    /// </summary>
    private SessionView? sessionView;                        // the coordinator's separate wrapper
    private SessionTabViewModel? agentSession;
    /// <summary>
    /// Kept across views because a view may omit providers; it is reapplied to every newly bound
    /// session and on every Apply.
    /// </summary>
    private ProviderState? lastProviders;
    private bool dirtySettings;                              // unsaved edits to the brief fields
    /// <summary>
    /// Set while coordinator-open is awaiting its reply, so a second ActivateAsync call does not
    /// send another open in the meantime.
    /// </summary>
    private bool ensuring;

    public CoordinatorTabViewModel(
        FlowTabHost host, Func<string, Task> openFlow,
        Func<string, Task>? openSession = null)
        : base(new TabKey("coordinator", host.Project), AdeText.Get("Coordinator"))
    {
        this.host = host;
        this.openFlow = openFlow;
        this.openSession = openSession ?? (_ => Task.CompletedTask);

        ToggleEnabledCommand = ReactiveCommand.CreateFromTask(ToggleEnabledAsync);
        SaveSettingsCommand = ReactiveCommand.CreateFromTask(SaveSettingsAsync);
        RunNowCommand = ReactiveCommand.CreateFromTask(RunNowAsync);
        ClearSessionCommand = ReactiveCommand.CreateFromTask(ClearSessionAsync);
        OpenFlowCommand = ReactiveCommand.CreateFromTask<string>(openFlow);
        OpenSessionCommand = ReactiveCommand.CreateFromTask<string>(this.openSession);
    }

    /// <summary>
    /// Forwarded from the embedded session and null without one; OnAgentChanged and NotifyState
    /// raise it on this tab's behalf.
    /// </summary>
    public override SessionIndicator? Indicator => AgentSession?.Indicator;

    /// <summary>The embedded agent conversation (null until the coordinator has an id).</summary>
    public SessionTabViewModel? AgentSession
    {
        get => agentSession;
        private set => this.RaiseAndSetIfChanged(ref agentSession, value);
    }

    public ObservableCollection<WatchedFlowItem> WatchedFlows { get; } = new();
    public ObservableCollection<DelegatedSessionItem> DelegatedSessions { get; } = new();

    public ReactiveCommand<Unit, Unit> ToggleEnabledCommand { get; }
    public ReactiveCommand<Unit, Unit> SaveSettingsCommand { get; }
    public ReactiveCommand<Unit, Unit> RunNowCommand { get; }
    public ReactiveCommand<Unit, Unit> ClearSessionCommand { get; }
    public ReactiveCommand<string, Unit> OpenFlowCommand { get; }
    public ReactiveCommand<string, Unit> OpenSessionCommand { get; }

    /// <summary>
    /// These derived properties raise no change events of their own, so NotifyState must run after
    /// every change to state, the collections or the agent session.
    /// </summary>
    public bool IsEnabled => state?.Enabled ?? false;
    public string StatusBadge => IsEnabled ? AdeText.Get("CoordinatorActive") : AdeText.Get("CoordinatorPaused");
    public string ToggleLabel => IsEnabled ? AdeText.Get("CoordinatorPause") : AdeText.Get("CoordinatorEnable");
    /// <summary>
    /// Shown in local time as HH:mm:ss; the empty string when there is no check-in is what
    /// HasNextCheckIn tests.
    /// </summary>
    public string NextCheckInText => state?.NextCheckInUtc is { } at
        ? AdeText.Format("TriggerNextRun", at.ToLocalTime().ToString("HH:mm:ss"))
        : "";
    public bool HasNextCheckIn => NextCheckInText.Length > 0;
    /// <summary>
    /// True when there is no session, or when the session reports that it cannot cancel.
    /// </summary>
    public bool CanClearSession => AgentSession is null || !AgentSession.CanCancel;
    public bool HasWatchedFlows => WatchedFlows.Count > 0;
    public bool HasDelegatedSessions => DelegatedSessions.Count > 0;

    private string memoryPath = "";
    public string MemoryPath { get => memoryPath; private set => this.RaiseAndSetIfChanged(ref memoryPath, value); }

    private string fault = "";
    /// <summary>
    /// HasFault is computed, so the setter raises it by hand; the same pattern applies to
    /// StatusMessage below.
    /// </summary>
    public string Fault { get => fault; private set { this.RaiseAndSetIfChanged(ref fault, value); this.RaisePropertyChanged(nameof(HasFault)); } }
    public bool HasFault => Fault.Length > 0;

    private string statusMessage = "";
    public string StatusMessage { get => statusMessage; private set { this.RaiseAndSetIfChanged(ref statusMessage, value); this.RaisePropertyChanged(nameof(HasStatusMessage)); } }
    public bool HasStatusMessage => StatusMessage.Length > 0;

    // Brief fields — saved as a whole via coordinator-update.
    private string checkInSpec = "";
    public string CheckInSpec
    {
        get => checkInSpec;
        // Only a value that differs marks the brief dirty; Apply writes the backing fields
        // directly, so server values never set the flag.
        set { if (checkInSpec != value) { this.RaiseAndSetIfChanged(ref checkInSpec, value ?? ""); dirtySettings = true; } }
    }

    private string instructions = "";
    public string Instructions
    {
        get => instructions;
        set { if (instructions != value) { this.RaiseAndSetIfChanged(ref instructions, value ?? ""); dirtySettings = true; } }
    }

    private string memory = "";
    public string Memory
    {
        get => memory;
        set { if (memory != value) { this.RaiseAndSetIfChanged(ref memory, value ?? ""); dirtySettings = true; } }
    }

    private string connectionStatus = "";
    /// <summary>
    /// Stored as well as forwarded, so that BindSession can hand the current status to a session
    /// created later; no change notification is raised for this property.
    /// </summary>
    public string ConnectionStatus { get => connectionStatus; internal set { connectionStatus = value; if (AgentSession is { } c) c.ConnectionStatus = value; } }

    /// <summary>Applies the latest project view (snapshot / poll / event).</summary>
    public void Apply(ProjectView view)
    {
        if (view.Providers is { } p)
        {
            lastProviders = p;
        }

        if (view.Coordinator is { } cv)
        {
            state = cv;
            MemoryPath = cv.MemoryPath;
            // While the user has unsaved edits, the server's brief is ignored; state and
            // MemoryPath are still refreshed.
            if (!dirtySettings)
            {
                // Backing fields are written past the setters so that dirtySettings stays false,
                // and the change events are raised by hand.
                checkInSpec = cv.CheckInSpec;
                instructions = cv.Instructions;
                memory = cv.Memory;
                this.RaisePropertyChanged(nameof(CheckInSpec));
                this.RaisePropertyChanged(nameof(Instructions));
                this.RaisePropertyChanged(nameof(Memory));
            }

            // The session is only bound or updated once it appears in view.Sessions; otherwise the
            // current AgentSession is left untouched.
            if (cv.SessionId is { Length: > 0 } sid)
            {
                if (view.Sessions.FirstOrDefault(s => s.Id == sid) is { } cs)
                {
                    sessionView = cs;
                    // Rebinds when the coordinator's session id changes, for example after its
                    // session has been cleared and replaced.
                    if (AgentSession is null || AgentSession.Key.Id != sid)
                    {
                        BindSession(sid);
                    }

                    AgentSession?.Apply(cs);
                }
            }
        }

        if (lastProviders is not null)
        {
            AgentSession?.UpdateProviders(lastProviders);
        }

        // The display name is the file name without extension, so "flows/nightly.yaml" becomes
        // "nightly".
        var flows = view.FlowWatches
            .Select(w => new WatchedFlowItem(w.FlowPath, Path.GetFileNameWithoutExtension(w.FlowPath), FormatPolicy(w.Policy)))
            .ToArray();
        CollectionItems.Update(WatchedFlows, flows);

        // Only sessions flagged as managed by the coordinator are listed, with the most recent
        // activity first.
        var delegated = view.Sessions
            .Where(s => s.ManagedByCoordinator)
            .OrderByDescending(s => s.LastActivityUtc)
            .Select(s => new DelegatedSessionItem(s.Id, s.Title, s.State))
            .ToArray();
        CollectionItems.Update(DelegatedSessions, delegated);

        NotifyState();
    }

    public void Reconnected() => AgentSession?.Reconnected();

    /// <summary>
    /// Binds to the coordinator's session — ensuring it exists server-side (the daemon reuses the
    /// persistent record or mints one) — and loads its transcript.
    /// </summary>
    public async Task ActivateAsync()
    {
        // The first call creates or fetches the session; later calls take the else branch and only
        // re-open and reload it.
        if (AgentSession is null && !ensuring)
        {
            ensuring = true;
            try
            {
                var reply = await host.Send(new AdeCommand(host.Project, "coordinator-open"));
                if (reply.Error is { } ensureError)
                {
                    // On error, the early return still runs the finally block, so ensuring resets,
                    // but NotifyState is skipped.
                    Fault = ensureError;
                    return;
                }

                if (reply.Coordinator is { } cv)
                {
                    state = cv;
                }

                // Without an id nothing is bound and AgentSession stays null, so the next call
                // tries coordinator-open again.
                if (reply.Id is { Length: > 0 } sid)
                {
                    BindSession(sid);
                    await host.Send(AgentSession!.Command("open"));        // subscribe before the load
                    await AgentSession.LoadAsync();
                }
            }
            finally
            {
                ensuring = false;
            }
        }
        else if (AgentSession is { } existing)
        {
            await host.Send(existing.Command("open"));
            await existing.LoadAsync();
        }

        NotifyState();
    }

    /// <summary>Re-syncs the transcript (first shown, reconnection, jump, app foreground).</summary>
    public Task LoadActiveAsync() => AgentSession?.LoadAsync() ?? Task.CompletedTask;

    /// <summary>Jumps to a retained conversation line — rewinds the agent's turn.</summary>
    public async Task JumpAsync(int row)
    {
        // Activation comes first so that the jump targets a bound, subscribed session; if
        // activation fails, the jump is skipped.
        await ActivateAsync();
        if (AgentSession is { } agent)
        {
            await agent.JumpAsync(row);
        }
    }

    private async Task ToggleEnabledAsync()
    {
        Fault = "";
        // The new flag is the inverse of the cached state, and the whole current brief goes with
        // it, so unsaved edits are saved by a toggle too.
        var enable = !IsEnabled;
        var reply = await host.Send(new AdeCommand(host.Project, "coordinator-update")
        {
            CoordinatorConfig = new CoordinatorView(host.Project, enable)
            {
                CheckInSpec = CheckInSpec,
                Instructions = Instructions,
                Memory = Memory
            }
        });
        if (reply.Error is { } error)
        {
            Fault = error;
            return;
        }

        // Cleared only after success, so the next Apply may take the server's brief again.
        dirtySettings = false;
        if (reply.Coordinator is { } cv)
        {
            state = cv;
        }

        if (reply.Id is { Length: > 0 } sid)
        {
            // Unlike ActivateAsync, this path binds without sending open or loading the
            // transcript.
            if (AgentSession?.Key.Id != sid)
            {
                BindSession(sid);
            }
        }

        NotifyState();
    }

    private async Task SaveSettingsAsync()
    {
        Fault = "";
        StatusMessage = "";
        // Sends the same payload as the toggle but keeps the current enabled flag.
        var reply = await host.Send(new AdeCommand(host.Project, "coordinator-update")
        {
            CoordinatorConfig = new CoordinatorView(host.Project, IsEnabled)
            {
                CheckInSpec = CheckInSpec,
                Instructions = Instructions,
                Memory = Memory
            }
        });
        if (reply.Error is { } error)
        {
            Fault = error;
            return;
        }

        dirtySettings = false;
        if (reply.Coordinator is { } cv)
        {
            state = cv;
        }

        // The confirmation stays visible until the next save clears it.
        StatusMessage = AdeText.Get("FlowSaved");
        NotifyState();
    }

    private async Task RunNowAsync()
    {
        Fault = "";
        var reply = await host.Send(new AdeCommand(host.Project, "coordinator-run-now"));
        if (reply.Error is { } error)
        {
            Fault = error;
            return;
        }

        if (reply.Coordinator is { } cv)
        {
            state = cv;
        }

        // A reply carrying a different session id swaps the embedded session; the same id keeps
        // the existing one.
        if (reply.Id is { Length: > 0 } sid && AgentSession?.Key.Id != sid)
        {
            BindSession(sid);
        }

        NotifyState();
    }

    private async Task ClearSessionAsync()
    {
        Fault = "";
        var reply = await host.Send(new AdeCommand(host.Project, "coordinator-clear-session"));
        if (reply.Error is { } error)
        {
            Fault = error;
            return;
        }

        // Without a new id, the method returns without change and the current session stays bound.
        if (reply.Id is not { Length: > 0 } sid)
        {
            return;
        }

        // The cached view belongs to the old session, so it is dropped before the new one is
        // bound.
        sessionView = null;
        BindSession(sid);
        await host.Send(AgentSession!.Command("open"));
        await AgentSession.LoadAsync();
        NotifyState();
    }

    /// <summary>
    /// Detaches the handler from the outgoing session, builds a new one seeded with the connection
    /// status, providers and any matching cached view, then publishes it.
    /// </summary>
    private void BindSession(string sessionId)
    {
        if (AgentSession is not null)
        {
            AgentSession.PropertyChanged -= OnAgentChanged;
        }

        var agent = new SessionTabViewModel(host.Project, sessionId, host.Send, host.StartHost, host.Indicators)
        {
            AgentLogPath = host.AgentLogPath,
            OpenProviders = host.OpenProviders,
            ConnectionStatus = connectionStatus,
            DecorateDraft = DecoratePrompt
        };
        if (lastProviders is not null)
        {
            agent.UpdateProviders(lastProviders);
        }

        if (sessionView is { } sv && sv.Id == sessionId)
        {
            agent.Apply(sv);
        }

        agent.PropertyChanged += OnAgentChanged;
        AgentSession = agent;
        NotifyState();
    }

    /// <summary>
    /// Wraps the first prompt sent to the coordinator with its orchestrator context: who it is, where
    /// its memory lives, and the delegation rules. Later turns already carry the conversation, so
    /// they go out unchanged.
    /// </summary>
    private string DecoratePrompt(string prompt)
    {
        // A non-empty State means the conversation already has content, so the prompt goes out as
        // typed.
        if (AgentSession?.State is { Count: > 0 })
        {
            return prompt;
        }

        // For example, project "web" with memory "mem.md" yields "[Coordinator (orchestrator) ·
        // project: web · memory: mem.md]" plus the delegation line.
        var header =
            $"[Coordinator (orchestrator) · project: {host.Project} · memory: {MemoryPath}]\n" +
            "[Delegate substantive work via `evrizo session start --title \"...\" --prompt \"...\"` / `evrizo session send` / `evrizo session archive` and run flows via `evrizo run <path>` (--async --notify-coordinator for long flows).]";
        // Instructions are appended trimmed, and only when they are not blank.
        if (!string.IsNullOrWhiteSpace(Instructions))
        {
            header += $"\n[Instructions]\n{Instructions.Trim()}";
        }

        // The header and the prompt are separated by one blank line.
        return $"{header}\n\n{prompt}";
    }

    private void OnAgentChanged(object? sender, PropertyChangedEventArgs e)
    {
        // nameof(Indicator) resolves to "Indicator", which matches the session's own property, so
        // only indicator and cancel changes trigger a refresh.
        if (e.PropertyName is nameof(Indicator) or nameof(SessionTabViewModel.CanCancel))
        {
            NotifyState();
        }
    }

    private void NotifyState()
    {
        // AccessibleName comes from the base tab and is refreshed here along with this class's
        // computed properties.
        foreach (var property in new[]
        {
            nameof(IsEnabled), nameof(StatusBadge), nameof(ToggleLabel),
            nameof(NextCheckInText), nameof(HasNextCheckIn), nameof(CanClearSession),
            nameof(HasWatchedFlows), nameof(HasDelegatedSessions),
            nameof(Indicator), nameof(AccessibleName)
        })
        {
            this.RaisePropertyChanged(property);
        }
    }

    /// <summary>
    /// Any policy string not listed, including an empty one, gets the "never" label.
    /// </summary>
    private static string FormatPolicy(string policy) => policy switch
    {
        "on_failure" => AdeText.Get("WatchPolicyOnFailure"),
        "on_non_empty" => AdeText.Get("WatchPolicyOnNonEmpty"),
        "always" => AdeText.Get("WatchPolicyAlways"),
        _ => AdeText.Get("WatchPolicyNever")
    };

    public void Dispose()
    {
        // Only the event hook is removed; the embedded session itself is not disposed here.
        if (AgentSession is not null)
        {
            AgentSession.PropertyChanged -= OnAgentChanged;
        }
    }
}
