using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Evrizo.Ade.Sessions;
using Evrizo.Infrastructure.Local;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade.Host;

// The Host's live sessions lock before provider choice, prompt, preparation,
// launch and journaling so a concurrent renderer cannot disturb one session's
// history.
public sealed class SessionHub: ICoordinatorHost, IAsyncDisposable
{
  private readonly ISessionCatalog storage;
  private readonly IAgentLauncher agents;
  private readonly ISessionProviders providers;
  private readonly Action<string, Exception>? failure;
  private readonly object sync = new();
  private readonly SemaphoreSlim catalog = new(1);
  private readonly CancellationTokenSource stopping = new();
  private readonly Dictionary<string, SessionRuntime> sessions = [];
  private readonly Dictionary<string, string> activeTabs = [];
  // client → (project, flow file) the client currently has in focus.
  private readonly Dictionary<string, (string Project, string FlowPath)>
      activeFlows = [];
  private readonly string root;
  private IFlowHub? flows;
  private AutomationEngine? automation;
  private CoordinatorRuntime? coordinator;
  private FlowDraftStore? drafts;
  private TaskCompletionSource pulse = NewPulse();
  private readonly TaskCompletionSource drained = NewPulse();
  private long revision;
  private int admitted;
  private bool draining;

  private SessionHub(string directory, ISessionCatalog storage,
    IAgentLauncher agents, ISessionProviders providers,
    Action<string, Exception>? failure = null)
  {
    root = directory;
    this.storage = storage;
    this.agents = agents;
    this.providers = providers;
    this.failure = failure;
  }

  private static TaskCompletionSource NewPulse()
    => new(TaskCreationOptions.RunContinuationsAsynchronously);

  private static StringComparer Paths => AdePaths.PathComparer;

  /// <summary>
  /// Every saved session is added and saved again before any interrupted round resumes. That way a
  /// resumed round that reaches Save or a lookup finds all sessions registered.
  /// </summary>
  public static SessionHub Open(string root, ISessionCatalog storage,
    IAgentLauncher agents, ISessionProviders providers,
    Action<string, Exception>? failure = null)
  {
    var hub = new SessionHub(root, storage, agents, providers, failure);
    var recovered = new List<SessionRuntime>();
    foreach (var saved in storage.ReadSaved())
    {
      var runtime = hub.Add(storage.OpenState(saved));
      // Save is keyed by runtime, so it runs only after Add has put the runtime in the map.
      if (runtime.PrepareRecovery()) recovered.Add(runtime);
      hub.Save(saved);
    }
    // The catalog's default choice changes live, when a provider reports a
    // model switch or another window commits a new connection. Unlock rounds
    // follow that pointer unless this round asked for something explicit.
    providers.Changed += hub.ProvidersChanged;
    // Interrupted rounds resume once every saved session is registered.
    foreach (var runtime in recovered) runtime.AdvanceQueuedAsync();
    return hub;
  }

  // The hub drives flows, so a flow keeps running with no window open at all.
  public void AttachFlows(IFlowHub flowHub)
  {
    flows = flowHub;
    flows.Changed += FlowsChanged;
  }

  // Finished rounds are recorded into this store; see FlowDraftStore.
  public void AttachFlowDrafts(FlowDraftStore store) => drafts = store;

  public void AttachAutomation(AutomationEngine engine, CoordinatorRuntime coord)
  {
    automation = engine;
    coordinator = coord;
    automation.Changed += AutomationChanged;
    // Coordinator changes reach open renderers through the same signal as
    // watch-task changes.
    coordinator.Changed += AutomationChanged;
    automation.CheckInDue += coordinator.OnCheckInDue;
    // A coordinator-started flow completes here, inside the Host, whether a
    // renderer is open or not.
    if (flows is not null)
      flows.RunCompleted += coordinator.OnFlowCompleted;
  }

  private void AutomationChanged() { lock (sync) Signal(); }

  /// <summary>
  /// The Waiting query and MarkSeen run outside sync because they call into the flow hub. Only the
  /// focus copy and the final signal take the lock.
  /// </summary>
  private void FlowsChanged()
  {
    // A flow a client has in focus is marked seen as soon as it waits.
    (string Project, string FlowPath)[] active;
    lock (sync) active = [.. activeFlows.Values];
    if (flows is not null && active.Length != 0)
    {
      var waiting = flows.Waiting();
      foreach (var (project, flowPath) in active)
        if (waiting.Any(w => w.Reason != "flow_paused"
            && Paths.Equals(w.Project, project)
            && Paths.Equals(w.FlowPath, flowPath)))
          flows.MarkSeen(project, flowPath);
    }
    lock (sync) Signal();
  }

  /// <summary>
  /// This must be called under sync. A duplicate id makes Dictionary.Add throw, so callers check or
  /// mint a new Guid first.
  /// </summary>
  private SessionRuntime Add(SessionState state)
  {
    var view = state.View;
    // An open snapshot may already predate an older Host. Supply the start
    // time once instead of repeatedly calling every old row 'just now'.
    view.LastActivityUtc ??= DateTimeOffset.UtcNow;
    var runtime = new SessionRuntime(state, new SessionEnvironment(agents,
      providers.Resolve, providers.SelectModel, providers.Reject,
      stopping.Token), Save, sync);
    sessions.Add(view.Id, runtime);
    return runtime;
  }

  private void Save(SessionView view)
  {
    var runtime = sessions[view.Id];
    // New feed content is already a receipt. Protocol and local state
    // must not refresh the 'turn' age. Step activity needs both running
    // state and durable step time, so restart preserves its meaning.
    var gainedFeed = view.FeedRevision != runtime.Feed.Revision;
    var now = DateTimeOffset.UtcNow;
    if (gainedFeed) view.LastActivityUtc = now;
    // Example: a running session with no new feed keeps its earlier step time. The first save
    // while running, or one with new feed, stamps now. Any non-running state clears it.
    view.LastStepUtc = view.State != "running" ? null
      : gainedFeed || view.LastStepUtc is null ? now
      : view.LastStepUtc;

    // This is updated only after gainedFeed is computed; setting it earlier would hide the new
    // content from the activity stamps above.
    view.FeedRevision = runtime.Feed.Revision;
    string? managedOutcome = null; string? managedReply = null;
    var finished = view.Finished;
    if (finished is not null && finished.Reason == "end_turn"
        && drafts is not null)
      TryRecordDraft(view, sessions[view.Id].Feed, finished.Row);

    // A coordinator whose last word is housekeeping says nothing the operator
    // needs — that sentence is the receipt of the archive, and a receipt wants
    // to be heard once, not raised again on every notification light.
    if (view.Role == "coordinator" && finished is { Reason: "end_turn" }
        && CoordinatorRuntime.IsQuietReply(LastAgentReply(
          sessions[view.Id].Feed, view.Count)))
      view.Finished = null;

    // Delegated sessions report their outcome to the coordinator instead of raising a marker. The
    // reply is read before storage.Save, but the callback runs after it, so the coordinator sees
    // the persisted view.
    if (view.ManagedByCoordinator && view.Finished is { } managedFinished)
    {
      managedOutcome = managedFinished.Reason;
      managedReply = LastAgentReply(sessions[view.Id].Feed, view.Count);
      view.Finished = null;
    }

    // A session open in some client's tab needs no attention marker.
    if (activeTabs.ContainsValue(view.Id))
      view.Finished = null;

    storage.Save(view);
    Signal();
    // These callbacks run while the caller still holds sync, because Save is always reached under
    // the lock.
    if (managedOutcome is not null)
      coordinator?.OnManagedSessionFinished(view, managedOutcome, managedReply);
    if (view.Role == "coordinator"
        && view.State == "idle" && view.Pending.Count == 0 && view.Question is null)
      coordinator?.OnSessionIdle(view.Project);
  }

  private void TryRecordDraft(SessionView view, FeedJournal feed, int endRow)
  {
    try { drafts?.RecordRound(view, feed, endRow); }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      failure?.Invoke("flow-draft", e);
    }
  }

  /// <summary>
  /// Only the last 16 rows, or fewer, are scanned. Example: count 40 reads rows 24 to 39. A reply
  /// older than that window returns null.
  /// </summary>
  private static string? LastAgentReply(FeedJournal feed, int count)
  {
    if (count <= 0) return null;
    var take = Math.Min(16, count);
    var start = Math.Max(0, count - take);
    var recent = feed.Page(start, count - start);
    return recent.LastOrDefault(r => r.Kind == "agent")?.Text;
  }

  // Sessions without an explicit choice follow the catalog's current default.
  private void ProvidersChanged()
  {
    // Sessions with their own Choice, or a Next choice already queued, are left alone. With no
    // default, nothing is reassigned, but clients are still signalled.
    lock (sync)
    {
      var choice = providers.State.Default;
      if (choice is not null)
        foreach (var runtime in sessions.Values.Where(s =>
          s.View.Choice is null && s.View.Next is null))
        {
          // A silent process replacement changes only the unlocked default.
          runtime.View.Choice = choice;
          Save(runtime.View);
        }
      Signal();
    }
  }

  /// <summary>
  /// Every waiter captured the old pulse before this swap, so completing it after replacing it
  /// wakes all of them once, and a later WaitAsync gets the fresh pulse. Callers hold sync, which
  /// keeps revision and pulse changing together.
  /// </summary>
  private void Signal()
  {
    revision++;
    var completed = pulse;
    pulse = NewPulse();
    completed.TrySetResult();
  }

  /// <summary>
  /// A caller passes the revision it last rendered. If anything changed since, it returns at once
  /// instead of waiting, so a signal between two snapshots is never lost.
  /// </summary>
  public Task WaitAsync(long seen, CancellationToken ct)
  {
    lock (sync)
      return revision == seen ? pulse.Task.WaitAsync(ct) : Task.CompletedTask;
  }

  public ProjectView Snapshot(string project)
  {
    lock (sync)
    {
      var views = sessions.Values.Select(s => s.View)
        .Where(s => !s.Archived).ToArray();
      var projectViews = views.Where(s => Paths.Equals(s.Project, project))
        .Select(s => s with
          { Pending = [.. s.Pending] }).ToArray();
      // The sort key is false for questions and paused flows, and false sorts before true, so
      // those items come first.
      var waiting = SortedSnapshot.By(views
        .SelectMany(s =>
        {
          // Preserve both visible items: a session can finish and ask for a
          // question before the window has seen either state.
          var attentions = new List<Attention>();
          if (s.Question is { } question)
            attentions.Add(new(s.Project, s.Id, question.Row,
              "permission")
              { FlowPath = s.FlowPath,
                IsCoordinator = s.Role == "coordinator" });
          // A managed (delegated) session is housekeeping in the coordinator's
          // infrastructure; its end-of-turn never summons the human.
          if (!s.ManagedByCoordinator && s.Finished is { } finished)
            attentions.Add(finished with
              { FlowPath = s.FlowPath,
                IsCoordinator = s.Role == "coordinator" });
          return attentions;
        })
        .Concat(flows?.Waiting() ?? []),
        // Questions and paused flows sort ahead of finished rounds.
        item => item.Reason != "permission" && item.Reason != "flow_paused",
        Comparer<bool>.Default);
      var running = views.Count(s => s.State == "running")
        + (flows?.RunningCount ?? 0);
      var waitingCount = views.Count(s => s.Question is not null)
        + (flows?.PausedCount ?? 0);
      var activeRounds = views.Where(s => s.State != "idle"
        || s.Pending.Count != 0)
        .Select(s => s.Project + " / " + s.Title)
        .Concat(flows?.ActiveLabels() ?? [])
        .ToArray();
      return new(revision, projectViews, waiting, running, waitingCount)
      { Project = project, Providers = providers.State,
        ActiveRounds = activeRounds,
        Flows = flows?.Snapshot(project) ?? [],
        Triggers = automation?.TriggersFor(project) ?? [],
        FlowWatches = automation?.WatchesFor(project) ?? [],
        Coordinator = coordinator?.Snapshot(project),
        AutomationPaused = automation?.IsPaused(project) ?? false };
    }
  }

  /// <summary>
  /// A retention of zero days turns expiry off. The policy is read before the lock so a file read
  /// does not hold up rounds.
  /// </summary>
  public void CleanExpired(DateTimeOffset now)
  {
    var policy = SessionRetention.Load(root);
    if (policy.Days == 0) return;
    var cutoff = now.AddDays(-policy.Days);
    lock (sync)
    {
      // Cleanup is housekeeping. It never waits for, or preempts, a live
      // round.
      if (draining || admitted != 0) return;
      foreach (var runtime in sessions.Values.ToArray())
      {
        var view = runtime.View;
        // Coordinator logs are internal orchestration, not a human-owned
        // project conversation, and can legitimately be long-lived.
        if (view.Role == "coordinator" || view.ManagedByCoordinator) continue;
        // Sessions with no activity time, those at or after the cutoff, and those open in a tab
        // are kept.
        if (view.LastActivityUtc is not { } last || last > cutoff
          || activeTabs.ContainsValue(view.Id)) continue;
        try { runtime.TryExpireLocal(Remove); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
          // One unlockable detached log must not stop cleanup for others or
          // take down background housekeeping that the user never initiated.
          failure?.Invoke("retention", e);
        }
      }
    }
  }

  public void Disconnect(string client) { lock (sync) { activeTabs.Remove(client); activeFlows.Remove(client); } }

  // Closing a window is not always an exit. Only the last open window owns
  // its own local-host lifecycle, and idle establishment remains atomic here.
  public bool BeginStop(bool onlyIdle)
  {
    lock (sync)
    {
      if (onlyIdle
        && (admitted > 0 || flows?.HasActiveRuns == true
          || sessions.Values.Any(s => s.View.State != "idle"
            || s.View.Pending.Count != 0 || s.View.Question is not null)))
        return false;
      draining = true;
      Signal();
    }
    // Cancel runs outside the lock because its callbacks may need sync.
    stopping.Cancel();
    return true;
  }

  public async Task<CommandReply> CommandAsync(AdeCommand command,
    CancellationToken ct = default)
  {
    // Any failure, including the refusal while draining, becomes an error reply and never an
    // exception to the caller.
    try
    {
      lock (sync)
      {
        if (draining) throw new InvalidOperationException(AdeText.Get("TheHostIsStopping"));
        admitted++;
      }

      try { return await DispatchAsync(command, ct); }
      finally
      {
        lock (sync)
        {
          admitted--;
          // This completes drained for DisposeAsync once the last admitted command leaves after
          // draining starts.
          if (draining && admitted == 0) drained.TrySetResult();
        }
      }
    }
    catch (Exception e)
    {
      failure?.Invoke(command.Action, e);
      return new() { RequiresModel = e is UnavailableModelException, Error = e.Message };
    }
  }

  /// <summary>
  /// Each copied entry is a new SavedSession, so later changes to a live view do not show in this
  /// result.
  /// </summary>
  private CommandReply ReadHistory(string project, AdeCommand command,
    CancellationToken ct)
  {
    // Copy under the lock, then read and match each journal outside it.
    // Holding the mutex for a whole search would block every typing round.
    (SavedSession Info, FeedJournal Feed)[] transcripts;
    lock (sync)
      transcripts =
      [
        .. sessions.Values
          .Where(s => command.AllProjects
            || Paths.Equals(s.View.Project, project))
          .Select(s => ((SavedSession)new(s.View.Id, s.View.Project,
            s.View.Title, s.View.LastActivityUtc)
            { Archived = s.View.Archived }, s.Feed))
      ];

    var search = new FeedSearch(command.Text ?? "");
    var history = new List<SavedSession>();
    foreach (var (info, feed) in transcripts)
    {
      ct.ThrowIfCancellationRequested();
      var found = feed.Search(search, ct);
      if (found is not null)
      {
        history.Add(info with
        {
          Preview = found.Preview,
          PreviewOutcome = found.Outcome,
          Score = found.Score,
        });
        continue;
      }

      // An archived session with no query is exactly the ordinary restorable
      // history. A text query still requires a real round match above.
      if (info.Archived && string.IsNullOrWhiteSpace(command.Text))
        history.Add(info);
    }
    return new() { History = [.. history] };
  }

  private async Task<CommandReply> DispatchAsync(AdeCommand command,
    CancellationToken ct)
  {
    var action = command.Action;
    // Relative project paths are refused before normalising, so the process's current directory
    // never picks the project.
    if (!Path.IsPathFullyQualified(command.Project))
      throw new ArgumentException(AdeText.Get("AnAbsoluteProjectPathIsRequired"));
    var fullProject = Path.GetFullPath(command.Project);
    // Trimming the trailing separator makes "C:\p\" and "C:\p" compare as one project key.
    var root = Path.TrimEndingDirectorySeparator(fullProject);

    if (action.StartsWith("provider-", StringComparison.Ordinal))
    {
      // A command-owned lifetime prevents timeout from leaking after Host shutdown.
      using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct, stopping.Token);
      return await providers.ExecuteAsync(command, lifetime.Token) with
      { Connections = providers.State };
    }

    if (action == "flow-session")
      return GetOrCreateFlowSession(root, command.FlowPath);
    if (action == "flow-clear-session")
      return await ClearFlowSessionAsync(root, command.FlowPath);

    // Session delegation commands are accepted only from the coordinator.
    if (action.StartsWith("coordinator-session-", StringComparison.Ordinal))
      return await DispatchCoordinatorSessionAsync(root, command, ct);

    if (action.StartsWith("coordinator-", StringComparison.Ordinal))
      return await (coordinator ?? throw new InvalidOperationException("Coordinator is unavailable.")).ExecuteAsync(command);

    if (action.StartsWith("flow-trigger-", StringComparison.Ordinal)
      || action == "flow-watch-set" || action == "automation-pause")
      return (automation ?? throw new InvalidOperationException("Automation engine is unavailable.")).Execute(command);

    if (action.StartsWith("flow-", StringComparison.Ordinal))
    {
      var flowHub = flows ?? throw new InvalidOperationException("Flow runtime is unavailable.");
      using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct, stopping.Token);
      return await flowHub.ExecuteAsync(command, lifetime.Token);
    }

    switch (action)
    {
      case "history": return ReadHistory(root, command, ct);
      case "list":
        // Discover old CLI ACP transcripts on demand. Orphan ADE logs are
        // recovered by the session catalog, but agent-side sessions are only
        // known to the agent and are not worth starting on every startup.
        await DiscoverAsync(root, providers.State.Default);
        return new() { View = Snapshot(root) };
      case "new":
      {
        lock (sync)
        {
          var id = Guid.NewGuid().ToString("N");
          var runtime = Add(storage.OpenState(new(id, root)
            { Choice = providers.State.Default }));
          Save(runtime.View);
          return new() { Id = runtime.View.Id };
        }
      }
      case "focus":
      {
        // Keyed by client so one browser reload cannot overwrite another
        // browser's open tab.
        var requestedFlow = command.FlowPath;
        var focusedFlow = !string.IsNullOrEmpty(requestedFlow)
          ? ResolveFlowPath(root, requestedFlow) : null;
        if (focusedFlow is not null) flows?.MarkSeen(root, focusedFlow);
        lock (sync)
        {
          var client = command.Key ?? throw new ArgumentException(AdeText.Get("MissingClient"));
          if (focusedFlow is not null) activeFlows[client] = (root, focusedFlow);
          else activeFlows.Remove(client);
          var focused = FindProjectSession(command.Session, root)
            ?? (focusedFlow is not null ? FindFlowSessionLocked(root, focusedFlow) : null);
          if (focused?.View is { Archived: false, ArchiveTransferPending: false })
          {
            activeTabs[client] = focused.View.Id;
            focused.View.LastActivityUtc = DateTimeOffset.UtcNow;
            Save(focused.View);
          }
          else activeTabs.Remove(client);
          return new();
        }
      }
    }

    SessionRuntime target;
    lock (sync)
    {
      // Deleting an id that is already gone counts as success and returns the current snapshot.
      if (command.Action == "delete"
          && command.Session is { } deleted
          && !sessions.ContainsKey(deleted))
        return new() { View = Snapshot(root) };

      target = FindProjectSession(command.Session, root)
        ?? throw new KeyNotFoundException(AdeText.Get("ProjectSessionNotFound"));
      if (command.Action == "page")
        return new() { Rows = target.Feed.Page(command.Offset, command.Limit) };

      // A window closing a never-used session asks the host to drop it.
      if (command.Action == "discard-empty")
      {
        var empty = target.View;
        // admitted == 1 means this command is the only one in flight, so no concurrent send can
        // fill the session while it is removed.
        if (!empty.Archived && admitted == 1 && empty is
          { HasHistory: false, AgentId: null, Count: 0, State: "idle" }
          && empty.Pending is { Count: 0 }
          && !activeTabs.ContainsValue(empty.Id)
          && storage.ContainsOnlyMetadata(empty.Id)) Remove(empty);
        return new();
      }
    }

    // CLI sessions are provider data: archive and restore are metadata plus
    // an agent-side session/archive or session/restore request.
    if (command.Action is "archive" or "delete" or "restore")
    {
      var managedWasDetached = false;
      // A user archive or delete takes the session from the coordinator first, so the coordinator
      // does not keep steering a session the user has disposed of.
      if (command.Action != "restore" && !command.FromCoordinator)
        lock (sync) { if (target.View.ManagedByCoordinator) { target.View.ManagedByCoordinator = false; Save(target.View); managedWasDetached = true; } }
      // The coordinator callback runs outside sync.
      if (managedWasDetached) coordinator?.OnManagedSessionDetached(target.View);
      await target.ChangeArchiveAsync(command.Action != "restore", TransferArchiveAsync);
      return new() { View = Snapshot(root) };
    }

    // An ordinary user send always detaches the session from any coordinator
    // authority.
    if (command.Action == "send" && !command.FromCoordinator)
    {
      var detached = false;
      lock (sync)
        if (target.View.ManagedByCoordinator)
        {
          target.View.ManagedByCoordinator = false;
          Save(target.View);
          detached = true;
        }
      if (detached) coordinator?.OnManagedSessionDetached(target.View);
    }

    var result = await target.ExecuteAsync(command);
    if (result.Failure is { } executionFailure)
      failure?.Invoke(action, executionFailure);
    return new()
    {
      RequiresModel = result.Failure is UnavailableModelException,
      Error = result.Failure?.Message,
      Accepted = result.Accepted
    };
  }

  // Catalog requests run one at a time on a dedicated agent process, so two
  // clients never race through agent-wide session paths.
  private async Task WithCatalogAsync(string root,
    Func<AcpClient, Task> operation)
  {
    await catalog.WaitAsync(stopping.Token);
    try
    {
      await using var child = agents.Start(root, AgentRun.Catalog, _ => { });
      await child.Client.InitializeAsync().WaitAsync(stopping.Token);
      await operation(child.Client);
    }
    finally { catalog.Release(); }
  }

  // The agent acknowledges the transition before the local marker changes.
  // If the agent refuses, the pending marker is cleared again.
  private async Task TransferArchiveAsync(SessionView view, bool archive)
  {
    if (view.AgentId is { } agentId)
    {
      lock (sync)
      {
        // A restart during this gap must neither forget that the local marker
        // is requested nor serve it as a useful ordinary session.
        view.ArchiveTransferPending = true;
        storage.Save(view);
      }
      try
      {
        await WithCatalogAsync(view.Project, client => client.Request(
          archive ? "session/archive" : "session/restore",
          new()
          {
            ["sessionId"] = agentId,
            ["adeSession"] = view.Id,
          }).Reply.WaitAsync(stopping.Token));
      }
      catch (AcpException)
      {
        // Only AcpException rolls back the pending marker. Cancellation or other faults leave
        // ArchiveTransferPending set in storage, so a restart still sees the transfer as
        // unresolved.
        lock (sync) { view.ArchiveTransferPending = false; storage.Save(view); }
        throw;
      }
    }
    lock (sync)
    {
      // For a local-only session, the archived copy is persisted before the live view changes.
      if (view.AgentId is null) storage.Save(view with { Archived = archive });
      view.Archived = archive;
      view.ArchiveTransferPending = false;
      // Once the agent acknowledges a session, the local marker is the source
      // of truth.
      if (view.AgentId is not null) storage.Save(view);
      if (archive) ClearFocus(view.Id);
      Signal();
    }
  }

  /// <summary>
  /// This must be called under sync. Storage is deleted first, so a failed delete leaves the
  /// runtime registered.
  /// </summary>
  private void Remove(SessionView view)
  {
    storage.Delete(view.Id);
    sessions.Remove(view.Id);
    ClearFocus(view.Id);
    Signal();
  }

  private SessionRuntime? FindProjectSession(string? id, string project)
    => id is not null && sessions.TryGetValue(id, out var runtime)
      && Paths.Equals(project, runtime.View.Project) ? runtime : null;

  // Look up any live runtime for `project` whose FlowPath matches, without
  // restricting to role so a flow session in any configured role is mounted.
  private SessionRuntime? FindFlowSessionLocked(string project, string flowPath)
    => sessions.Values.FirstOrDefault(s =>
      !s.View.Archived
        && Paths.Equals(project, s.View.Project)
        && Paths.Equals(flowPath, s.View.FlowPath));

  private CommandReply GetOrCreateFlowSession(string project, string flowPath)
  {
    var full = ResolveFlowPath(project, flowPath);
    lock (sync)
    {
      var existing = FindFlowSessionLocked(project, full);
      if (existing is not null) return new() { Id = existing.View.Id };
      var runtime = CreateFlowSessionLocked(project, full);
      return new() { Id = runtime.View.Id };
    }
  }

  // Archive or delete any prior flow transcript first, then mint a fresh one.
  private async Task<CommandReply> ClearFlowSessionAsync(string project, string flowPath)
  {
    var full = ResolveFlowPath(project, flowPath);
    SessionRuntime? existing;
    lock (sync) existing = FindFlowSessionLocked(project, full);
    if (existing is not null)
    {
      // A flow session with any transcript is archived, so it stays restorable. One that was never
      // used is simply removed.
      if (existing.View.Count > 0 || existing.View.HasHistory || existing.View.AgentId is not null)
        await existing.ChangeArchiveAsync(true, TransferArchiveAsync);
      else lock (sync) Remove(existing.View);
    }
    lock (sync)
    {
      var created = CreateFlowSessionLocked(project, full);
      return new() { Id = created.View.Id, View = Snapshot(project) };
    }
  }

  private SessionRuntime CreateFlowSessionLocked(string project, string flowPath)
  {
    var id = Guid.NewGuid().ToString("N");
    var title = Path.GetFileNameWithoutExtension(flowPath);
    var runtime = Add(storage.OpenState(new(id, project)
    {
      FlowPath = flowPath,
      Title = title,
      Choice = providers.State.Default,
    }));
    Save(runtime.View);
    return runtime;
  }

  // Blank paths and paths that leave the project are rejected.
  private static string ResolveFlowPath(string project, string flowPath)
  {
    if (string.IsNullOrWhiteSpace(flowPath)) throw new ArgumentException("Flow path is required.");

    var full = Path.GetFullPath(flowPath, project);
    var rel = Path.GetRelativePath(project, full);
    if (Path.IsPathRooted(rel)
      || rel.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar])
        .Contains(".."))
      throw new IOException(AdeText.Get("FileOutsideTheProject"));
    return full;
  }

  // Every client tab that shows this session loses its focus.
  private void ClearFocus(string id)
  {
    foreach (var key in activeTabs
        .Where(pair => pair.Value == id).Select(pair => pair.Key).ToArray())
      activeTabs.Remove(key);
  }

  private Task DiscoverAsync(string root, ModelChoice? defaults)
    => WithCatalogAsync(root, async client =>
    {
      var listed = await client.Request("session/list",
        new() { ["cwd"] = root }).Reply.WaitAsync(TimeSpan.FromSeconds(15), stopping.Token);
      if (listed["sessions"] is not JsonArray array) return;
      lock (sync)
        foreach (var node in array)
        {
          var agentId = (string?)node?["sessionId"];
          // Only ids in 32-hex "N" form are adopted, since the agent id also becomes the local
          // session id.
          if (agentId is null || !Guid.TryParseExact(agentId, "N", out _)) continue;
          // A session already known, either as an agent id or as a local id, is not added twice.
          if (sessions.Values.Any(s => s.View.AgentId == agentId)
            || sessions.ContainsKey(agentId)) continue;
          var discovered = new SessionView(agentId, root)
          {
            AgentId = agentId, HasHistory = true, NeedsReplay = true,
            Title = (string?)node?["title"] ?? AdeText.Get("Session"), Choice = defaults,
          };
          Add(storage.OpenState(discovered));
          Save(discovered);
        }
    });

  /// <summary>
  /// Order matters: refuse new commands, cancel, wait for admitted commands to drain, then shut
  /// sessions down, then flows, automation, and coordinator, and only then drop the provider hook
  /// and token source.
  /// </summary>
  public async ValueTask DisposeAsync()
  {
    SessionRuntime[] snapshot;
    lock (sync)
    {
      draining = true;
      // If no command is in flight, nothing in CommandAsync would ever complete drained, so it is
      // completed here.
      if (admitted == 0) drained.TrySetResult();
    }

    await stopping.CancelAsync();
    await drained.Task;

    lock (sync) snapshot = sessions.Values.ToArray();
    // Cancellation has canceled or escaped pending protocol calls. Never
    // wait here for an approval; the launcher owns bounded cleanup/kill.
    await Task.WhenAll(snapshot.Select(s => s.ExecuteAsync(new(s.View.Project, "shutdown"))));

    // Retire flow-hosted runs before the launcher disposes the agent courier
    // they borrow, or tearing that down first would kill them with a
    // misleading error report.
    if (flows is not null)
    {
      if (coordinator is not null) flows.RunCompleted -= coordinator.OnFlowCompleted;
      flows.Changed -= FlowsChanged;
      await flows.DisposeAsync();
    }
    // Retire the watch engine after the event sources stopped above: a
    // final tick racing here would write through a session hub mid-teardown.
    if (automation is not null)
    {
      automation.Changed -= AutomationChanged;
      if (coordinator is not null) automation.CheckInDue -= coordinator.OnCheckInDue;
      await automation.DisposeAsync();
    }

    // Retire the turn driver before the session hub does — its tick
    // touches this class's state, so being gone first is the safe order.
    if (coordinator is not null)
    {
      coordinator.Changed -= AutomationChanged;
      await coordinator.DisposeAsync();
    }

    providers.Changed -= ProvidersChanged;
    stopping.Dispose();
  }

  #region ICoordinatorHost

  bool ICoordinatorHost.HasDefaultModel => providers.State.Default is not null;

  SessionView? ICoordinatorHost.GetSession(string sessionId)
  {
    lock (sync)
      return sessions.TryGetValue(sessionId, out var runtime)
        ? runtime.View with
        {
          Pending = [.. runtime.View.Pending]
        } : null;
  }

  Task<string> ICoordinatorHost.CreateSessionAsync(string project)
  {
    lock (sync)
    {
      var id = Guid.NewGuid().ToString("N");
      var title = AdeText.Get("Coordinator");
      var runtime = Add(storage.OpenState(new(id, project)
      { Role = "coordinator", Title = title, Choice = providers.State.Default }));
      Save(runtime.View);
      return Task.FromResult(runtime.View.Id);
    }
  }

  async Task ICoordinatorHost.ArchiveOrRemoveSessionAsync(string sessionId)
  {
    SessionRuntime? runtime;
    lock (sync) sessions.TryGetValue(sessionId, out runtime);
    if (runtime is null) return;
    if (runtime.View.Count > 0 || runtime.View.HasHistory || runtime.View.AgentId is not null)
      await runtime.ChangeArchiveAsync(true, TransferArchiveAsync);
    else
      lock (sync) Remove(runtime.View);
  }

  async Task<bool> ICoordinatorHost.SendPromptAsync(string project, string sessionId,
    string text)
  {
    SessionRuntime? runtime;
    lock (sync) runtime = FindProjectSession(sessionId, project);
    if (runtime is null) return false;
    var result = await runtime.ExecuteAsync(new(project, "send")
    {
      Session = sessionId,
      Key = Guid.NewGuid().ToString("N"),
      Text = text,
      FromCoordinator = true,
    });
    return result.Accepted;
  }
  #endregion

  #region Coordinator authority and topology queries

  private async Task<CommandReply> DispatchCoordinatorSessionAsync(string project,
    AdeCommand command, CancellationToken ct)
  {
    // Only the FromCoordinator flag in the command gates these actions.
    if (!command.FromCoordinator)
      throw new UnauthorizedAccessException("Session delegation commands are restricted to the coordinator.");

    switch (command.Action)
    {
      case "coordinator-session-start":
        return await StartManagedSessionAsync(project, command, ct);
      case "coordinator-session-send":
        return await SendManagedSessionAsync(project, command, ct);
      case "coordinator-session-list":
        return ListManagedSessions(project);
      case "coordinator-session-status":
        return GetManagedSessionStatus(project, command.Session);
      case "coordinator-session-cancel":
        return await CancelManagedSessionAsync(project, command.Session);
      case "coordinator-session-archive":
        return await ArchiveManagedSessionAsync(project, command.Session);
      default:
        throw new ArgumentException(AdeText.Get("UnknownSessionCommand"));
    }
  }

  private async Task<CommandReply> StartManagedSessionAsync(string project,
    AdeCommand command, CancellationToken ct)
  {
    var text = (command.Text ?? "").Trim();
    if (text.Length == 0) throw new ArgumentException("Prompt is required.");
    var title = string.IsNullOrWhiteSpace(command.Title) ? "Task" : command.Title.Trim();

    SessionRuntime created;
    lock (sync)
    {
      var id = Guid.NewGuid().ToString("N");
      created = Add(storage.OpenState(new(id, project)
      {
        Title = title,
        ManagedByCoordinator = true,
        Choice = command.Choice ?? providers.State.Default,
      }));
      Save(created.View);
    }

    // The revision is read before the send, so the wait below needs a newer feed or an error and
    // cannot treat the pre-send idle state as done.
    var beforeRev = created.View.FeedRevision;
    var sendResult = await created.ExecuteAsync(new(project, "send")
    {
      Session = created.View.Id,
      Key = Guid.NewGuid().ToString("N"),
      Text = text,
      FromCoordinator = true,
    });
    // A start that is refused with a failure leaves no empty managed session behind.
    if (!sendResult.Accepted && sendResult.Failure is { } failure)
    {
      lock (sync) Remove(created.View);
      return new() { RequiresModel = failure is UnavailableModelException, Error = failure.Message };
    }
    if (command.Wait) await WaitForSessionIdleAsync(created, beforeRev, ct);
    return new()
    {
      Id = created.View.Id,
      Accepted = sendResult.Accepted,
      ManagedSession = BuildManagedInfo(created),
    };
  }

  private async Task<CommandReply> SendManagedSessionAsync(string project,
    AdeCommand command, CancellationToken ct)
  {
    var text = (command.Text ?? "").Trim();
    if (text.Length == 0) throw new ArgumentException("Prompt is required.");

    SessionRuntime target;
    long beforeRev;
    lock (sync)
    {
      target = FindProjectSession(command.Session, project)
        ?? throw new KeyNotFoundException(AdeText.Get("ProjectSessionNotFound"));
      if (!target.View.ManagedByCoordinator)
        throw new InvalidOperationException(AdeText.Get("SessionDetachedFromCoordinator"));
      beforeRev = target.View.FeedRevision;
    }

    var sendResult = await target.ExecuteAsync(new(project, "send")
    {
      Session = target.View.Id,
      Key = Guid.NewGuid().ToString("N"),
      Text = text,
      FromCoordinator = true,
    });
    if (!sendResult.Accepted && sendResult.Failure is { } failure)
      return new() { RequiresModel = failure is UnavailableModelException, Error = failure.Message };

    if (command.Wait) await WaitForSessionIdleAsync(target, beforeRev, ct);
    return new()
    {
      Id = target.View.Id,
      Accepted = sendResult.Accepted,
      ManagedSession = BuildManagedInfo(target),
    };
  }

  private CommandReply ListManagedSessions(string project)
  {
    lock (sync)
    {
      var managed = sessions.Values
        .Where(s => !s.View.Archived
          && Paths.Equals(s.View.Project, project)
          && s.View.Role != "coordinator"
          && string.IsNullOrEmpty(s.View.FlowPath))
        .OrderByDescending(s => s.View.ManagedByCoordinator)
        .ThenByDescending(s => s.View.LastActivityUtc)
        .Select(BuildManagedInfo)
        .ToArray();
      return new() { ManagedSessions = managed };
    }
  }

  private CommandReply GetManagedSessionStatus(string project, string? sessionId)
  {
    lock (sync)
    {
      var runtime = FindProjectSession(sessionId, project)
        ?? throw new KeyNotFoundException(AdeText.Get("ProjectSessionNotFound"));
      return new()
      {
        Id = runtime.View.Id,
        ManagedSession = BuildManagedInfo(runtime),
      };
    }
  }

  private async Task<CommandReply> CancelManagedSessionAsync(string project, string? sessionId)
  {
    SessionRuntime target;
    lock (sync)
    {
      target = FindProjectSession(sessionId, project)
        ?? throw new KeyNotFoundException(AdeText.Get("ProjectSessionNotFound"));
      if (!target.View.ManagedByCoordinator)
        throw new InvalidOperationException(AdeText.Get("SessionDetachedFromCoordinator"));
    }
    await target.ExecuteAsync(new(project, "cancel") { Session = target.View.Id, FromCoordinator = true });
    return new()
    {
      Id = target.View.Id,
      ManagedSession = BuildManagedInfo(target),
    };
  }

  private async Task<CommandReply> ArchiveManagedSessionAsync(string project, string? sessionId)
  {
    SessionRuntime target;
    lock (sync)
    {
      target = FindProjectSession(sessionId, project)
        ?? throw new KeyNotFoundException(AdeText.Get("ProjectSessionNotFound"));
      if (!target.View.ManagedByCoordinator)
        throw new InvalidOperationException(AdeText.Get("SessionDetachedFromCoordinator"));
    }

    if (target.View.Count > 0 || target.View.HasHistory || target.View.AgentId is not null)
      await target.ChangeArchiveAsync(true, TransferArchiveAsync);
    else
      lock (sync) Remove(target.View);

    return new() { Id = sessionId, View = Snapshot(project) };
  }

  private ManagedSessionInfo BuildManagedInfo(SessionRuntime runtime)
  {
    var view = runtime.View;
    var lastReply = LastAgentReply(runtime.Feed, view.Count);
    return new(view.Id, view.Title, view.State, view.ManagedByCoordinator)
    {
      Error = view.Error,
      LastReply = lastReply,
      MessageCount = view.Count,
      LastActivityUtc = view.LastActivityUtc,
    };
  }

  /// <summary>
  /// This loops on hub signals until the session has new feed or an error and is idle with no queue
  /// or question. Only ct ends it otherwise.
  /// </summary>
  private async Task WaitForSessionIdleAsync(SessionRuntime runtime, long beforeRev,
    CancellationToken ct)
  {
    while (true)
    {
      long seen;
      lock (sync)
      {
        if ((runtime.View.FeedRevision > beforeRev || runtime.View.Error is not null)
          && runtime.View.State == "idle" && runtime.View.Pending.Count == 0
          && runtime.View.Question is null)
          return;

        // The revision is captured under the same lock as the check, so a change right after the
        // check wakes WaitAsync at once.
        seen = revision;
      }

      await WaitAsync(seen, ct);
    }
  }
  #endregion
}
