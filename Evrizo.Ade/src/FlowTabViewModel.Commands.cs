/*
 * Keeps one flow tab's YAML text, graph canvas, disk copy, run state and pinned agent session in
 * step, and turns the tab's commands into host requests. Disk reads pass through Refresh and
 * ApplyDiskContent, which either reload clean text or raise a conflict that ReloadFromDisk or
 * KeepLocalEdits settles, and SaveAsync resets the disk baseline. Text moves between SourceText
 * and the canvas through SetCodeMode, OnGraphEdited and CurrentYamlText, with suppressSource
 * telling code-made writes apart from user typing. Run replies go through ApplyRun into the
 * canvas, inspector and indicator, while LoadLogsAsync and LoadNodeOutputAsync remember what they
 * last fetched so repeated calls can skip the host.
 */
using System.ComponentModel;
using Avalonia;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using Evrizo.Ade.Flows;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Graph;
using Evrizo.Shared.Ade;
using ReactiveUI;

namespace Evrizo.Ade;

public sealed partial class FlowTabViewModel
{
    /// <summary>
    /// Disk text treated as the baseline; a disk read equal to it is ignored, and null means
    /// nothing is loaded yet, so the first read always loads.
    /// </summary>
    private string? diskText;
    /// <summary>
    /// Newest disk text seen, kept even while a conflict is open so ReloadFromDisk and
    /// KeepLocalEdits can use it.
    /// </summary>
    private string? pendingDiskText;
    private bool isCodeMode;
    private bool isDirty;
    private bool hasDiskConflict;
    /// <summary>
    /// True only inside SetSourceSilent, so SourceText's setter does not mark the tab dirty for
    /// text the code itself wrote.
    /// </summary>
    private bool suppressSource;
    /// <summary>
    /// Bumped by each Refresh; a read whose number is no longer current is dropped, so a slow
    /// earlier read cannot overwrite a later one.
    /// </summary>
    private int readVersion;

    private FlowRunView? run;
    private SessionView? boundSessionView;
    private ProviderState? lastProviders;
    private SessionTabViewModel? agentSession;
    private string sourceText = "";
    private string fault = "";
    private string statusMessage = "";
    private string rightPane = "agent";
    private string connectionStatus = "";
    /// <summary>
    /// Run id and row count already held in Logs, letting LoadLogsAsync fetch only new rows.
    /// </summary>
    private string? loadedLogsRunId;
    private int loadedLogCount;
    /// <summary>
    /// Run, node and output revision behind the inspector's current output, with -1 as the starting
    /// revision.
    /// </summary>
    private string? loadedOutputRunId;
    private string? loadedOutputNodeId;
    private long loadedOutputRev = -1;
    /// <summary>
    /// Stops a second EnsureAgentSessionAsync from starting while the first still awaits the host.
    /// </summary>
    private bool ensuringSession;

    public ReactiveCommand<Unit, Unit> ShowCanvasCommand { get; }
    public ReactiveCommand<Unit, Unit> ShowYamlCommand { get; }
    public ReactiveCommand<Unit, Unit> ShowAgentPaneCommand { get; }
    public ReactiveCommand<Unit, Unit> ShowInspectorPaneCommand { get; }
    public ReactiveCommand<Unit, Unit> ShowLogPaneCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenQuickAddCommand { get; }
    public ReactiveCommand<Unit, Unit> RunCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }
    public ReactiveCommand<Unit, Unit> ContinueCommand { get; }
    public ReactiveCommand<Unit, Unit> StepCommand { get; }
    public ReactiveCommand<Unit, Unit> AbortCommand { get; }
    public ReactiveCommand<Unit, Unit> RunSelectedNodeCommand { get; }
    public ReactiveCommand<Unit, Unit> ReplaySelectedNodeCommand { get; }
    public ReactiveCommand<Unit, Unit> ToggleSelectedBreakpointCommand { get; }
    public ReactiveCommand<Unit, Unit> OrganizeCommand { get; }
    public ReactiveCommand<Unit, Unit> ValidateCommand { get; }
    public ReactiveCommand<Unit, Unit> SaveCommand { get; }
    public ReactiveCommand<Unit, Unit> ReloadFromDiskCommand { get; }
    public ReactiveCommand<Unit, Unit> KeepLocalEditsCommand { get; }
    public ReactiveCommand<Unit, Unit> ClearAgentSessionCommand { get; }
    public ReactiveCommand<string?, Unit> SelectNodeByIdCommand { get; }

    /// <summary>外部修改或首次读取落到 tab。</summary>
    internal async Task Refresh(FlowCatalog catalog)
    {
        // Each read takes a ticket: if reads 3 and 4 overlap and read 3 finishes last, its 3 no
        // longer equals readVersion 4, so its text and errors are discarded.
        var current = ++readVersion;
        string next;
        try
        {
            next = await catalog.ReadAsync(FlowPath);
        }
        catch (IOException error)
        {
            // An unreadable file is reported through Fault rather than throwing into the
            // caller.
            if (current == readVersion)
            {
                Fault = error.Message;
            }
            return;
        }
        catch (UnauthorizedAccessException error)
        {
            if (current == readVersion)
            {
                Fault = error.Message;
            }
            return;
        }

        if (current != readVersion)
        {
            return;
        }
        ApplyDiskContent(next);
    }

    internal void ApplyDiskContent(string next)
    {
        // A read equal to the baseline changes nothing, such as re-reading the text SaveAsync just
        // wrote, since SaveAsync sets diskText to it.
        if (diskText is not null && string.Equals(diskText, next, StringComparison.Ordinal))
        {
            return;
        }
        // Stored before deciding, so a later reload or keep-local choice uses this text.
        pendingDiskText = next;
        // First load, or no unsaved edits: adopt the disk text as clean source and canvas.
        if (diskText is null || !IsDirty)
        {
            diskText = next;
            HasDiskConflict = false;
            LoadCleanText(next);
            return;
        }
        // Unsaved edits meet a changed file: local text and diskText stay as they are and the user
        // chooses; a further different read raises the flag again.
        HasDiskConflict = true;
    }

    internal void ApplyRun(FlowRunView? next)
    {
        Run = next;
        // A run reply carries the breakpoint list, which replaces the local set; a null run keeps
        // local breakpoints and only clears run state.
        if (next is not null)
        {
            breakpoints.Clear();
            foreach (var node in next.Breakpoints)
            {
                breakpoints.Add(node);
            }
        }
        Canvas.ApplyRun(next, breakpoints);
        Inspector.ApplyRun(next);
        NotifyRunState();
    }

    internal void ApplyAutomation(FlowTriggerView[]? triggers, FlowWatchRule[]? watches)
        => Automation.Apply(triggers, watches);

    internal void ApplyAgentSession(SessionView? view, ProviderState? providers)
    {
        // Providers are cached so a reply without them, or a session bound later in
        // BindAgentSession, still gets the last known set.
        if (providers is not null)
        {
            lastProviders = providers;
        }
        if (view is not null)
        {
            // Cached so BindAgentSession can apply it to a newly created session with the same id.
            boundSessionView = view;
            // A view for another session id rebinds to that session instead of applying foreign
            // data to the current one.
            if (AgentSession is null || AgentSession.Key.Id != view.Id)
            {
                BindAgentSession(view.Id);
            }
            AgentSession?.Apply(view);
        }
        if (lastProviders is not null)
        {
            AgentSession?.UpdateProviders(lastProviders);
        }
        NotifyIndicator();
    }

    internal void Reconnected() => AgentSession?.Reconnected();

    /// <summary>激活 tab 时保证固定会话存在并水合。</summary>
    internal async Task ActivateAsync()
    {
        await EnsureAgentSessionAsync();
        await LoadActiveAsync();
    }

    internal async Task EnsureAgentSessionAsync()
    {
        // Returns when a session is bound or a bind is already in flight.
        if (AgentSession is not null || ensuringSession)
        {
            return;
        }
        ensuringSession = true;
        try
        {
            // Asks the host for the flow's fixed session id; a null or empty id leaves the tab
            // unbound, and the finally block still clears the guard.
            var reply = await host.Send(new AdeCommand(host.Project, "flow-session") { FlowPath = FlowPath });
            var newId = reply.Id;
            if (newId is null || newId.Length == 0)
            {
                return;
            }
            // Bound first so AgentSession is non-null for the open and load requests that follow.
            BindAgentSession(newId);
            await host.Send(AgentSession!.Command("open"));
            await AgentSession.LoadAsync();
        }
        finally
        {
            ensuringSession = false;
        }
    }

    /// <summary>加载激活会话与调试辅助视图；只针对当前激活 tab。</summary>
    internal async Task LoadActiveAsync()
    {
        // Session history loads only when a session is bound; logs and node output are attempted
        // regardless and return early without a run.
        if (AgentSession is { } session)
        {
            await session.LoadAsync();
        }
        await LoadLogsAsync();
        await LoadNodeOutputAsync();
    }

    internal async Task RevealAttentionAsync(Attention attention)
    {
        // Targets are tried in order, a session row, then a node, then a failed-flow reason, and
        // only the first that applies is revealed.
        if (!string.IsNullOrEmpty(attention.Session))
        {
            RightPane = "agent";
            await EnsureAgentSessionAsync();
            if (AgentSession is { } session)
            {
                await session.JumpAsync(attention.Row);
            }
            return;
        }
        if (attention.NodeId is { Length: > 0 } nodeId)
        {
            // Nodes are selected on the canvas, so code mode is left first; on a YAML parse error
            // SetCodeMode stays in code mode and reports it.
            SetCodeMode(false);
            Canvas.SelectNode(nodeId);
            RightPane = "inspector";
            await LoadNodeOutputAsync();
            return;
        }
        if (attention.Reason == "flow_failed")
        {
            RightPane = "log";
            await LoadLogsAsync();
        }
    }

    // ---------------- 视图与 YAML ----------------

    private void SetCodeMode(bool code)
    {
        // Already in the requested mode, so nothing is re-parsed or re-serialized.
        if (IsCodeMode == code)
        {
            return;
        }
        if (code)
        {
            // Only a dirty, parseable canvas holds newer content than SourceText, so only then is
            // it serialized back, written silently.
            if (!Canvas.HasParseError && IsDirty)
            {
                SetSourceSilent(Canvas.Serialize());
            }
            // 有解析错误（或画布干净）时，SourceText 已经是权威正文
            IsCodeMode = true;
            return;
        }

        // 回到画布：解析当前正文。
        if (!Canvas.LoadFromText(SourceText, Path.GetFileNameWithoutExtension(FlowPath)))
        {
            Fault = Canvas.ParseError;
            return;
        }
        Fault = "";
        // The freshly parsed canvas gets the current run and breakpoints applied again.
        Canvas.ApplyRun(Run, breakpoints);
        IsCodeMode = false;
    }

    private void InsertQuickNode(NodeDescriptor descriptor, Point location)
    {
        // Quick-add places nodes on the canvas, so the canvas view is requested first.
        SetCodeMode(false);
        var node = Canvas.AddNode(descriptor.TypeId, location);
        // A null node without an ActionError sets no fault; only a reported action error reaches
        // Fault.
        if (node is null && Canvas.ActionError.Length > 0)
        {
            Fault = Canvas.ActionError;
            return;
        }
        if (node is not null)
        {
            Fault = "";
            RightPane = "inspector";
        }
    }

    // ---------------- 运行状态映射 ----------------

    private void ToggleBreakpoint(FlowNodeViewModel node)
    {
        // HashSet.Add returns false when the id is present, making this a toggle: add if missing,
        // otherwise remove.
        if (!breakpoints.Add(node.Id))
        {
            breakpoints.Remove(node.Id);
        }
        Canvas.ApplyRun(Run, breakpoints);
        // The new set goes to the host without awaiting; the reply is not examined.
        _ = host.Send(new AdeCommand(host.Project, "flow-breakpoints")
        {
            FlowPath = FlowPath,
            Breakpoints = breakpoints.ToArray()
        });
    }

    private void Organize()
    {
        // 代码模式下 yaml 权威：先应用源码。
        if (IsCodeMode && !Canvas.LoadFromText(SourceText, Path.GetFileNameWithoutExtension(FlowPath)))
        {
            Fault = Canvas.ParseError;
            return;
        }
        Canvas.Organize();
    }

    // ---------------- 校验、保存、磁盘冲突 ----------------

    private async Task ValidateAsync()
    {
        // Clears any earlier fault so only this validation's outcome shows.
        Fault = "";
        // Sends the current unsaved text, not the file on disk.
        var reply = await host.Send(new AdeCommand(host.Project, "flow-validate")
        {
            FlowPath = FlowPath,
            Text = CurrentYamlText()
        });
        if (reply.Error is { } error)
        {
            Fault = error;
            return;
        }
        // A null list counts as no issues.
        var items = reply.Validation ?? [];
        CollectionItems.Update(ValidationItems, items);
        // HasValidation is computed from ValidationItems, so it is raised by hand.
        this.RaisePropertyChanged(nameof(HasValidation));
        StatusMessage = items.Length == 0 ? AdeText.Get("FlowValidOk") : AdeText.Format("FlowValidationIssues", items.Length);
        // With issues and the agent pane showing, switch to the inspector; the log pane is left as
        // it is.
        if (items.Length > 0 && IsAgentPane)
        {
            RightPane = "inspector";
        }
    }

    private async Task SaveAsync()
    {
        Fault = "";
        // CurrentYamlText gives SourceText in code mode, on a canvas parse error, or when nothing
        // is dirty, and a fresh canvas serialization otherwise.
        var text = CurrentYamlText();
        try
        {
            await File.WriteAllTextAsync(FlowPath, text);
            // Saved text becomes both baselines, so reading the same text back is ignored by
            // ApplyDiskContent instead of raising a conflict.
            diskText = text;
            pendingDiskText = text;
            // In canvas mode the serialized text may differ from SourceText, so SourceText is
            // replaced silently to match what was written.
            SetSourceSilent(text);
            IsDirty = false;
            HasDiskConflict = false;
            StatusMessage = AdeText.Get("FlowSaved");
        }
        catch (IOException error)
        {
            // On a failed write IsDirty and the baselines are unchanged, so the edits stay
            // unsaved.
            Fault = error.Message;
        }
        catch (UnauthorizedAccessException error)
        {
            Fault = error.Message;
        }
    }

    /// <summary>冲突条：丢弃本地编辑，载入磁盘上的最新正文。</summary>
    private void ReloadFromDisk()
    {
        // pendingDiskText is null only before any disk content has been applied, when there is
        // nothing to reload.
        var next = pendingDiskText;
        if (next is null)
        {
            return;
        }
        diskText = next;
        HasDiskConflict = false;
        // Cleared before loading; LoadCleanText writes silently and does not set it again.
        IsDirty = false;
        LoadCleanText(next);
    }

    private void KeepLocalEdits()
    {
        // 保留本地编辑；继续检测下一次外部写入
        if (pendingDiskText is { } next)
        {
            diskText = next;
        }
        HasDiskConflict = false;
    }

    // ---------------- 运行与调试 ----------------

    private async Task RunFlowAsync()
    {
        Fault = "";
        StatusMessage = "";
        var text = CurrentYamlText();
        var reply = await host.Send(new AdeCommand(host.Project, "flow-run")
        {
            FlowPath = FlowPath,
            Text = string.IsNullOrWhiteSpace(text) ? null : text,
            Breakpoints = breakpoints.ToArray()
        });
        if (reply.Error is { } error)
        {
            Fault = error;
            return;
        }
        // A reply without a run keeps the current run state.
        if (reply.FlowRun is { } started)
        {
            ApplyRun(started);
        }
    }

    private async Task RunNodeAsync(bool replay)
    {
        // Nothing happens without a selected node.
        var node = Canvas.SelectedNode;
        if (node is null)
        {
            return;
        }
        Fault = "";
        // replay chooses flow-replay-node, otherwise flow-run-node; both send the current unsaved
        // text.
        var reply = await host.Send(new AdeCommand(host.Project, replay ? "flow-replay-node" : "flow-run-node")
        {
            FlowPath = FlowPath,
            NodeId = node.Id,
            Text = CurrentYamlText()
        });
        if (reply.Error is { } error)
        {
            Fault = error;
            return;
        }
        if (reply.FlowRun is { } started)
        {
            ApplyRun(started);
        }
    }

    private async Task CancelRunAsync()
    {
        // RunId is null when no run is known; the request is still sent.
        var reply = await host.Send(new AdeCommand(host.Project, "flow-cancel") { FlowPath = FlowPath, RunId = Run?.RunId });
        if (reply.Error is { } error)
        {
            Fault = error;
        }
    }

    private async Task DebugCommandAsync(string action)
    {
        // Shared by Continue, Step and Abort, with action as the host command name.
        var reply = await host.Send(new AdeCommand(host.Project, action) { FlowPath = FlowPath, RunId = Run?.RunId });
        if (reply.Error is { } error)
        {
            Fault = error;
        }
    }

    private async Task ClearAgentSessionAsync()
    {
        Fault = "";
        // Asks the host for a fresh session for this flow, then rebinds to the returned id.
        var reply = await host.Send(new AdeCommand(host.Project, "flow-clear-session") { FlowPath = FlowPath });
        if (reply.Error is { } error)
        {
            Fault = error;
            return;
        }
        if (reply.Id is { Length: > 0 } newId)
        {
            // The new id's view is looked up in the returned project view so BindAgentSession can
            // apply it at once, or null when absent.
            boundSessionView = reply.View is { } projectView
                ? projectView.Sessions.FirstOrDefault(s => s.Id == newId)
                : null;
            BindAgentSession(newId);
            // Same open-then-load sequence as EnsureAgentSessionAsync.
            await host.Send(AgentSession!.Command("open"));
            await AgentSession.LoadAsync();
        }
    }

    // ---------------- 辅助视图 ----------------

    /// <summary>日志只追加新行；按 RunId + 已载行数增量拉取。</summary>
    private async Task LoadLogsAsync()
    {
        // Run is captured once so the cache fields describe the run the request was made for.
        var current = Run;
        if (current is null)
        {
            return;
        }
        var sameRun = current.RunId == loadedLogsRunId;
        // Nothing new when the run's LogCount equals the rows already held.
        if (sameRun && current.LogCount == loadedLogCount)
        {
            return;
        }
        // The same run continues from the loaded rows and a new run starts at 0: run A with 120
        // rows held and LogCount 180 asks for offset 120, limit 500, and the 60 returned rows
        // bring loadedLogCount to 180.
        var offset = sameRun ? loadedLogCount : 0;
        var reply = await host.Send(new AdeCommand(host.Project, "flow-logs")
        {
            FlowPath = FlowPath,
            RunId = current.RunId,
            Offset = offset,
            Limit = 500
        });
        var rows = reply.FlowLogs;
        // A null row list leaves Logs and the cache untouched.
        if (rows is null)
        {
            return;
        }
        // A different run replaces the list instead of appending to the old run's rows.
        if (!sameRun)
        {
            Logs.Clear();
        }
        foreach (var row in rows)
        {
            Logs.Add(row);
        }
        loadedLogsRunId = current.RunId;
        // Taken from Logs itself, so a page shorter than the gap is continued on a later call.
        loadedLogCount = Logs.Count;
        this.RaisePropertyChanged(nameof(LogTabLabel));
    }

    private async Task LoadNodeOutputAsync()
    {
        var current = Run;
        var node = Canvas.SelectedNode;
        // Without a run or selection the inspector's output is cleared.
        if (current is null || node is null)
        {
            Inspector.ApplyOutput(null);
            return;
        }
        // Skips the host when this run, node and output revision are already shown.
        if (current.RunId == loadedOutputRunId && node.Id == loadedOutputNodeId && current.OutputRevision == loadedOutputRev)
        {
            return;
        }
        var reply = await host.Send(new AdeCommand(host.Project, "flow-node-output")
        {
            FlowPath = FlowPath,
            RunId = current.RunId,
            NodeId = node.Id
        });
        var output = reply.NodeOutput;
        // The selection may change while awaiting; a reply for a node no longer selected is
        // dropped and the cache stays as it was, so the next call fetches again.
        if (output is null || Canvas.SelectedNode?.Id != node.Id)
        {
            return;
        }
        loadedOutputRunId = current.RunId;
        loadedOutputNodeId = node.Id;
        loadedOutputRev = current.OutputRevision;
        Inspector.ApplyOutput(output);
    }

    private void SelectNodeById(string? nodeId)
    {
        // Blank ids are ignored; otherwise the canvas is requested, the node selected and the
        // inspector shown.
        if (string.IsNullOrWhiteSpace(nodeId))
        {
            return;
        }
        SetCodeMode(false);
        Canvas.SelectNode(nodeId);
        RightPane = "inspector";
    }

    private void BindAgentSession(string sessionId)
    {
        if (AgentSession is not null)
        {
            // Detached so the old session stops driving this tab's indicator.
            AgentSession.PropertyChanged -= OnAgentPropertyChanged;
        }
        // The new session gets the host callbacks, the stored connection status and the prompt
        // decorator.
        var session = new SessionTabViewModel(host.Project, sessionId, host.Send, host.StartHost, host.Indicators)
        {
            AgentLogPath = host.AgentLogPath,
            OpenProviders = host.OpenProviders,
            ConnectionStatus = connectionStatus,
            DecorateDraft = DecorateAgentPrompt
        };
        if (lastProviders is not null)
        {
            session.UpdateProviders(lastProviders);
        }
        // A cached view is applied only if it belongs to this session id.
        if (boundSessionView is { } view && view.Id == sessionId)
        {
            session.Apply(view);
        }
        session.PropertyChanged += OnAgentPropertyChanged;
        AgentSession = session;
        // Indicator and CanClearSession read AgentSession, so they are raised for the new session.
        NotifyIndicator();
    }

    private string DecorateAgentPrompt(string prompt)
    {
        var node = Canvas.SelectedNode;
        if (node is not null)
        {
            // With a node selected every prompt is prefixed, e.g. "[flow: flows/a.yaml, node: n1
            // (http)]" on its own line before the prompt.
            return $"[flow: {RelativePath}, node: {node.Id} ({node.TypeId})]\n{prompt}";
        }
        // 首轮补一行 flow 引用
        return AgentSession?.State is { Count: > 0 }
            ? prompt
            : $"[flow: {RelativePath}]\n{prompt}";
    }

    // ---------------- 重载与通知 ----------------

    private string CurrentYamlText() => IsCodeMode || Canvas.HasParseError || !IsDirty ? SourceText : Canvas.Serialize();

    private void LoadCleanText(string next)
    {
        SetSourceSilent(next);//加载磁盘文本
        // The canvas is rebuilt from the same text, then run decoration and the inspector are
        // refreshed for it.
        Canvas.LoadFromText(next, Path.GetFileNameWithoutExtension(FlowPath));
        Canvas.ApplyRun(Run, breakpoints);
        RefreshInspector();
    }

    private void SetSourceSilent(string next)
    {
        // try/finally clears the flag even if a change handler throws, so later typing still marks
        // the tab dirty.
        suppressSource = true;
        try
        {
            SourceText = next;
        }
        finally
        {
            suppressSource = false;
        }
    }

    private void OnGraphEdited()
    {
        // A canvas edit marks the tab dirty and mirrors the graph into SourceText silently; with a
        // parse error SourceText stays the authoritative text.
        IsDirty = true;
        StatusMessage = "";
        if (!Canvas.HasParseError)
        {
            SetSourceSilent(Canvas.Serialize());
        }
    }

    private void OnSelectionChanged(FlowNodeViewModel? node)
    {
        RefreshInspector();
        this.RaisePropertyChanged(nameof(InspectorTabLabel));
        // Not awaited; LoadNodeOutputAsync drops its reply if the selection has moved on.
        _ = LoadNodeOutputAsync();
    }

    private void RefreshInspector()
    {
        var node = Canvas.SelectedNode;
        var model = node is null ? null : Canvas.FindModel(node.Id);
        var definition = node is null ? null : registry.TryGet(node.TypeId);
        // The callback captures this node, so inspector parameter edits are written to that node
        // id on the canvas.
        Inspector.Inspect(node, model, definition, (name, value) =>
        {
            if (node is not null)
            {
                Canvas.UpdateParameter(node.Id, name, value);
            }
        });
        Inspector.ApplyRun(Run);
    }

    // ---------------- 事件 ----------------

    private void OnCanvasPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // 只有画布动作失败才进入顶栏 Fault；其他属性不触碰
        if (e.PropertyName == nameof(FlowCanvasController.ActionError) && Canvas.ActionError.Length > 0)
        {
            Fault = Canvas.ActionError;
        }
    }

    private void OnAgentPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Indicator and CanClearSession depend on the session's Indicator and CanCancel.
        if (e.PropertyName is nameof(Indicator) or nameof(SessionTabViewModel.CanCancel))
        {
            NotifyIndicator();
        }
    }

    private void NotifyRunState()
    {
        // These properties are computed from Run, so each run change raises them by hand.
        foreach (var name in new[] { nameof(IsRunning), nameof(IsPaused), nameof(CanRun), nameof(RunSummary) })
        {
            this.RaisePropertyChanged(name);
        }
        NotifyIndicator();
    }

    private void NotifyIndicator()
    {
        foreach (var name in new[] { nameof(Indicator), nameof(AccessibleName), nameof(CanClearSession) })
        {
            this.RaisePropertyChanged(name);
        }
    }

    public void Dispose()
    {
        // Removes the handlers added in the constructor and in BindAgentSession.
        Canvas.GraphEdited -= OnGraphEdited;
        Canvas.SelectionChanged -= OnSelectionChanged;
        Canvas.PropertyChanged -= OnCanvasPropertyChanged;
        if (AgentSession is not null)
        {
            AgentSession.PropertyChanged -= OnAgentPropertyChanged;
        }
    }
}
