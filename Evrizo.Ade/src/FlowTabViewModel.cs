/*
 * Holds the flow tab's state: its path, the canvas, quick-add, inspector and automation helpers,
 * the log and validation lists, and the properties views bind to. The constructor wires the canvas
 * events and creates the commands, most delegating to methods such as SetCodeMode, RunFlowAsync or
 * SaveAsync. Setters raise notifications for the flags derived from them, and SourceText's setter
 * marks the tab dirty unless suppressSource shows the change came from code.
 */
using System.Collections.ObjectModel;
using System.IO;
using Avalonia;
using Evrizo.Ade.Flows;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Graph;
using Evrizo.Shared.Ade;
using ReactiveUI;

namespace Evrizo.Ade;

/// <summary>
/// 画布与 YAML 的双向视图；同一文档 tab 内挂载一个固定助手会话。
/// 默认画布，yaml 只作为修改入口。
/// </summary>
public sealed partial class FlowTabViewModel : TabViewModel, IDisposable
{
    private readonly FlowTabHost host;
    private readonly FlowMetadataRegistry registry;
    /// <summary>
    /// Breakpoint node ids compared ordinally; ApplyRun replaces them from a run and
    /// ToggleBreakpoint edits them locally.
    /// </summary>
    private readonly HashSet<string> breakpoints = new(StringComparer.Ordinal);

    public string FlowPath { get; }
    public string RelativePath { get; }
    public override string Tip => RelativePath;
    /// <summary>
    /// Combines the run state with the agent session's indicator, passing null when no session is
    /// bound.
    /// </summary>
    public override SessionIndicator Indicator =>SessionIndicator.FromFlow(Run, AgentSession?.Indicator);

    public FlowCanvasController Canvas { get; }
    public FlowQuickAddViewModel QuickAdd { get; }
    public FlowNodeInspectorViewModel Inspector { get; }
    public FlowAutomationViewModel Automation { get; }
    public ObservableCollection<FlowLogRow> Logs { get; } = new();
    public ObservableCollection<FlowValidationItem> ValidationItems { get; } = new();

    public SessionTabViewModel? AgentSession
    {
        get => agentSession;
        private set => this.RaiseAndSetIfChanged(ref agentSession, value);
    }

    public FlowTabViewModel(string path, FlowTabHost host)
        : base(new TabKey("flow", path), Path.GetFileName(path))
    {
        FlowPath = path;
        this.host = host;
        // Falls back to the shared registry when the host supplies none.
        registry = host.Registry ?? FlowMetadataRegistry.Shared;
        // Path relative to the project root, used as the tooltip and in agent prompt prefixes.
        RelativePath = Path.GetRelativePath(host.Project, path);

        // The canvas calls ToggleBreakpoint directly, so its toggles follow the same path as the
        // command.
        Canvas = new FlowCanvasController(registry, ToggleBreakpoint);
        QuickAdd = new FlowQuickAddViewModel(registry.Descriptors, InsertQuickNode);
        Inspector = new FlowNodeInspectorViewModel();
        Automation = new FlowAutomationViewModel(host.Project, path, host.Send);
        // These subscriptions are removed again in Dispose.
        Canvas.GraphEdited += OnGraphEdited;
        Canvas.SelectionChanged += OnSelectionChanged;
        Canvas.PropertyChanged += OnCanvasPropertyChanged;

        ShowCanvasCommand = ReactiveCommand.Create(() => SetCodeMode(false));
        ShowYamlCommand = ReactiveCommand.Create(() => SetCodeMode(true));
        ShowAgentPaneCommand = ReactiveCommand.Create(() => { RightPane = "agent"; });
        ShowInspectorPaneCommand = ReactiveCommand.Create(() => { RightPane = "inspector"; });
        ShowLogPaneCommand = ReactiveCommand.Create(() => { RightPane = "log"; });
        // Opens quick-add offset 200 right and 120 down from the viewport location, e.g. viewport
        // (50, 40) gives (250, 160).
        OpenQuickAddCommand = ReactiveCommand.Create(() =>QuickAdd.Open(new Point(Canvas.ViewportLocation.X + 200, Canvas.ViewportLocation.Y + 120)));
        RunCommand = ReactiveCommand.CreateFromTask(RunFlowAsync);
        CancelCommand = ReactiveCommand.CreateFromTask(CancelRunAsync);
        ContinueCommand = ReactiveCommand.CreateFromTask(() => DebugCommandAsync("flow-debug-continue"));
        StepCommand = ReactiveCommand.CreateFromTask(() => DebugCommandAsync("flow-debug-step"));
        AbortCommand = ReactiveCommand.CreateFromTask(() => DebugCommandAsync("flow-debug-abort"));
        RunSelectedNodeCommand = ReactiveCommand.CreateFromTask(() => RunNodeAsync(false));
        ReplaySelectedNodeCommand = ReactiveCommand.CreateFromTask(() => RunNodeAsync(true));
        // Toggles nothing when no node is selected.
        ToggleSelectedBreakpointCommand = ReactiveCommand.Create(() =>
        {
            var node = Canvas.SelectedNode;
            if (node is not null)
            {
                ToggleBreakpoint(node);
            }
        });
        OrganizeCommand = ReactiveCommand.Create(Organize);
        ValidateCommand = ReactiveCommand.CreateFromTask(ValidateAsync);
        SaveCommand = ReactiveCommand.CreateFromTask(SaveAsync);
        ReloadFromDiskCommand = ReactiveCommand.Create(ReloadFromDisk);
        KeepLocalEditsCommand = ReactiveCommand.Create(KeepLocalEdits);
        ClearAgentSessionCommand = ReactiveCommand.CreateFromTask(ClearAgentSessionAsync);
        SelectNodeByIdCommand = ReactiveCommand.Create<string?>(SelectNodeById);
    }

    // ---------------- 对外状态 ----------------

    public string Text => SourceText;

    public string SourceText
    {
        get => sourceText;
        set
        {
            // Null is stored as an empty string; an unchanged value returns early, so it neither
            // raises events nor marks the tab dirty.
            var next = value ?? "";
            if (sourceText == next)
            {
                return;
            }
            this.RaiseAndSetIfChanged(ref sourceText, next);
            // Text mirrors SourceText and needs its own notification.
            this.RaisePropertyChanged(nameof(Text));
            // Only changes not made through SetSourceSilent count as user edits.
            if (!suppressSource)
            {
                IsDirty = true;
                StatusMessage = "";
            }
        }
    }

    public bool IsCodeMode
    {
        get => isCodeMode;
        private set => this.RaiseAndSetIfChanged(ref isCodeMode, value);
    }

    public bool IsDirty
    {
        get => isDirty;
        private set => this.RaiseAndSetIfChanged(ref isDirty, value);
    }

    public bool HasDiskConflict
    {
        get => hasDiskConflict;
        private set => this.RaiseAndSetIfChanged(ref hasDiskConflict, value);
    }

    public string Fault
    {
        get => fault;
        private set
        {
            // HasFault derives from Fault, so it is raised alongside; an empty string clears it.
            this.RaiseAndSetIfChanged(ref fault, value);
            this.RaisePropertyChanged(nameof(HasFault));
        }
    }

    public bool HasFault => Fault.Length > 0;

    public string StatusMessage
    {
        get => statusMessage;
        private set
        {
            this.RaiseAndSetIfChanged(ref statusMessage, value);
            this.RaisePropertyChanged(nameof(HasStatusMessage));
        }
    }

    public bool HasStatusMessage => StatusMessage.Length > 0;
    public bool HasValidation => ValidationItems.Count > 0;

    public FlowRunView? Run
    {
        get => run;
        private set => this.RaiseAndSetIfChanged(ref run, value);
    }

    /// <summary>
    /// Paused counts as running, so CanRun is false while paused too.
    /// </summary>
    public bool IsRunning => Run?.State is "running" or "paused";
    public bool IsPaused => Run?.State == "paused";
    public bool CanRun => !IsRunning;
    /// <summary>
    /// Clearing is allowed with no session or when the session cannot be cancelled.
    /// </summary>
    public bool CanClearSession => AgentSession is not { CanCancel: true };

    /// <summary>
    /// State "running" with ElapsedMs 1200 gives "running · 1200ms"; without elapsed time only the
    /// state shows.
    /// </summary>
    public string RunSummary =>Run is null
        ? ""
        : Run.ElapsedMs is { } elapsed ? $"{Run.State} · {elapsed}ms" : Run.State;

    public string RightPane
    {
        get => rightPane;
        set
        {
            // Returns early on the same pane so the three pane flags are raised only on a real
            // switch.
            if (rightPane == value)
            {
                return;
            }
            this.RaiseAndSetIfChanged(ref rightPane, value);
            this.RaisePropertyChanged(nameof(IsAgentPane));
            this.RaisePropertyChanged(nameof(IsInspectorPane));
            this.RaisePropertyChanged(nameof(IsLogPane));
        }
    }

    public bool IsAgentPane => RightPane == "agent";
    public bool IsInspectorPane => RightPane == "inspector";
    public bool IsLogPane => RightPane == "log";

    public string InspectorTabLabel
    {
        get
        {
            var node = Canvas.SelectedNode;
            // Appends the selected node's title after the base label, separated by " · ".
            return node is null
                ? AdeText.Get("FlowInspectorTab")
                : AdeText.Get("FlowInspectorTab") + " · " + node.Title;
        }
    }

    /// <summary>
    /// Shows the row count only when logs exist; LoadLogsAsync raises it after appending.
    /// </summary>
    public string LogTabLabel =>Logs.Count > 0
        ? $"{AdeText.Get("FlowLogTab")} ({Logs.Count})"
        : AdeText.Get("FlowLogTab");

    public string ConnectionStatus
    {
        get => connectionStatus;
        internal set
        {
            // Stored so BindAgentSession hands it to a later session, and forwarded to the current
            // one.
            connectionStatus = value;
            if (AgentSession is not null)
            {
                AgentSession.ConnectionStatus = value;
            }
        }
    }
}
