/*
 * The view model behind one graph editor: it keeps a GraphModel and the Nodes and Connections
 * view-model collections in step, records each edit as a whole-editor snapshot for undo and redo,
 * and runs the graph, or a single node, through the executor and the debugger. Editing commands
 * change the model first, then mirror the change into the view collections, then call
 * InvalidateRun and MarkChanged, which pushes the previous snapshot and emits Changed. Undo, redo
 * and document loads rebuild everything from a snapshot through RestoreSnapshot and Hydrate.
 * Executor and debugger events are moved onto the main thread, where they update node statuses,
 * the paused state, RunStatus and LastResult. Copy and paste move the selected nodes and the
 * connections among them as versioned JSON text.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using Avalonia;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Debug;
using Evrizo.Core.Execution;
using Evrizo.Core.Graph;
using Evrizo.Core.Serialization;
using Evrizo.Core.Validation;
using ReactiveUI;
using Serilog;

namespace Evrizo.App.ViewModels;

/// <summary>
/// Dispose ends the subscriptions collected in _disposables: command errors, run state, executor
/// events and debug events. The executor and debugger passed in are not disposed here.
/// </summary>
public sealed class GraphEditorViewModel : ReactiveObject, IDisposable
{
    private readonly INodeDefinitionProvider _definitions;
    private readonly INodeRegistry _registry;
    private readonly IGraphExecutor _executor;
    /// <summary>
    /// Counts every call to NextPosition; only its value modulo 10 is used, so new nodes cycle
    /// through ten diagonal slots.
    /// </summary>
    private int _addCount;
    /// <summary>
    /// Emits after every recorded edit in MarkChanged and after every snapshot restore.
    /// </summary>
    private readonly Subject<Unit> _changed = new();
    private readonly Subject<string> _openInnerFlowRequested = new();
    private readonly Subject<Unit> _canvasFocusRequested = new();
    private readonly CompositeDisposable _disposables = new();
    /// <summary>
    /// Ordinal keys, so "Path" and "path" are distinct variables. Variables are part of each
    /// snapshot, so undo and redo cover them as well as the graph.
    /// </summary>
    private readonly Dictionary<string, string> _variables = new(StringComparer.Ordinal);
    private readonly ObservableAsPropertyHelper<bool> _isBusy;
    private readonly IDebugController _debug;
    /// <summary>
    /// Holds the states before each edit, newest on top, capped at HistoryLimit by PushBounded.
    /// </summary>
    private readonly Stack<EditorSnapshot> _undo = [];
    /// <summary>
    /// Filled only by Undo and emptied by any new edit in MarkChanged, so redo is possible only
    /// straight after undoing.
    /// </summary>
    private readonly Stack<EditorSnapshot> _redo = [];
    /// <summary>
    /// Always mirrors the present editor state. MarkChanged pushes it onto _undo before it is
    /// recaptured, so it has to be current before any edit.
    /// </summary>
    private EditorSnapshot _currentSnapshot;
    /// <summary>
    /// Only ever incremented, once per paste that passes validation, so the offset of each paste is
    /// 40 times its sequence number.
    /// </summary>
    private int _pasteCount;

    /// <summary>
    /// When a push makes _undo hold 101 entries, PushBounded drops the oldest one.
    /// </summary>
    private const int HistoryLimit = 100;
    /// <summary>
    /// A payload that exceeds this node count, or the connection cap below, is ignored as a whole
    /// rather than cut down.
    /// </summary>
    private const int ClipboardNodeLimit = 500;
    private const int ClipboardConnectionLimit = 2000;
    /// <summary>
    /// Written by CopySelection and required by PasteSelection together with version 1. Other
    /// clipboard text is ignored.
    /// </summary>
    private const string ClipboardFormat = "evrizo/graph-selection";
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, so the payload
    /// records round-trip through this one options instance.
    /// </summary>
    private static readonly JsonSerializerOptions ClipboardJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// An editor over <paramref name="graph"/>, which the caller hydrates. Each editor has its own
    /// executor and debugger; their events are applied on the UI thread.
    /// </summary>
    public GraphEditorViewModel(GraphModel graph, INodeDefinitionProvider definitions, INodeRegistry registry,
        IGraphExecutor executor, IDebugController debug)
    {
        Graph = graph;
        _definitions = definitions;
        _registry = registry;
        _executor = executor;
        _debug = debug;
        // Each interaction needs a handler registered by the view; ReactiveUI fails Handle when no
        // handler answers.
        ShowWizard = new();
        ShowRunInputs = new();
        ShowFlowRunInputs = new();
        ConfirmScopeDelete = new();
        ConfirmFlowContractDelete = new();

        AddNodeCommand = ReactiveCommand.CreateFromTask<NodeDescriptor>(AddNodeAsync);
        // Enabled only while CanAddFlowContract is true, that is while the graph has neither a
        // flow entry nor a flow result node.
        AddFlowContractCommand = ReactiveCommand.Create(AddFlowContract, this.WhenAnyValue(x => x.CanAddFlowContract));
        AddScopeCommand = ReactiveCommand.Create(AddScope);
        EditNodeCommand = ReactiveCommand.CreateFromTask<NodeViewModel>(EditNodeAsync);
        RemoveSelectedNodesCommand = ReactiveCommand.CreateFromTask(RemoveSelectedNodesAsync);
        SelectAllCommand = ReactiveCommand.Create(SelectAllNodes);
        UndoCommand = ReactiveCommand.Create(Undo, this.WhenAnyValue(x => x.CanUndo));
        RedoCommand = ReactiveCommand.Create(Redo, this.WhenAnyValue(x => x.CanRedo));
        ConnectCommand = ReactiveCommand.Create<(object a, object b)>(Connect);
        RemoveConnectionCommand = ReactiveCommand.Create<ConnectionViewModel>(RemoveConnection);
        // The command parameter is ignored. Every node's current location is compared with its
        // model after a drag.
        NodesDragCompletedCommand = ReactiveCommand.Create<object>(_ => SyncDraggedPositions());
        ToggleBreakpointCommand = ReactiveCommand.Create<NodeViewModel>(ToggleBreakpoint);
        // A single-node run and a flow run share the debugger, so neither starts while the other runs.
        var running = new BehaviorSubject<bool>(false);
        var idle = running.Select(busy => !busy);
        RunNodeCommand = ReactiveCommand.CreateFromTask<NodeViewModel>(RunNodeAsync, idle);
        ReplayNodeCommand = ReactiveCommand.CreateFromTask<NodeViewModel>(ReplayNodeAsync, idle);
        var paused = this.WhenAnyValue(x => x.IsPaused);
        // These three are enabled only while IsPaused, which BreakpointHit sets and ClearPaused
        // resets.
        ContinueCommand = ReactiveCommand.Create(_debug.Continue, paused);
        StepCommand = ReactiveCommand.Create(_debug.StepOver, paused);
        AbortCommand = ReactiveCommand.Create(_debug.Abort, paused);

        // A run ends early when Cancel fires: leaving the run's subscription cancels its token.
        CancelCommand = ReactiveCommand.Create(() => { }, running);
        // The full run is disabled while a single-node run or a replay executes, and those two are
        // disabled through idle while it runs, so at most one kind of run uses the debugger at a
        // time.
        RunCommand = ReactiveCommand.CreateFromObservable(
            () => Observable.StartAsync(RunAsync).TakeUntil(CancelCommand),
            RunNodeCommand.IsExecuting.CombineLatest(ReplayNodeCommand.IsExecuting, (single, replay) => !single && !replay));
        // Keeps the running subject in step with the full run, which drives idle and
        // CancelCommand's availability.
        RunCommand.IsExecuting.Subscribe(running).DisposeWith(_disposables);
        // Cancel resets node statuses at once rather than waiting for the run task to unwind.
        CancelCommand.Subscribe(_ => MarkCancelled()).DisposeWith(_disposables);
        // IsExecuting emits its current false on subscription; Skip(1) drops it, so live status is
        // cleared only when a real run finishes.
        RunCommand.IsExecuting.Skip(1).Where(busy => !busy)
            .Subscribe(_ => ClearLiveNodeState()).DisposeWith(_disposables);
        _isBusy = RunCommand.IsExecuting.ToProperty(this, x => x.IsBusy);

        // A declined flow-inputs prompt ends the run as cancelled; other failures are shown and
        // logged rather than left to ReactiveUI's default handler, which would end the app.
        RunCommand.ThrownExceptions.Subscribe(ex =>
        {
            // Read before MarkCancelled replaces RunStatus with "Cancelled". An Aborted debug
            // event has already set the text to "Aborted", and this keeps it.
            var aborted = RunStatus == "Aborted";
            MarkCancelled();
            if (ex is OperationCanceledException)
            {
                // An abort from the debugger ends the run through the same cancellation.
                if (aborted) RunStatus = "Aborted";
                return;
            }
            // Any other exception leaves the message in RunStatus, for example "Failed: " followed
            // by the executor's error text.
            RunStatus = "Failed: " + ex.Message;
            Log.Error(ex, "Flow run failed");
        }).DisposeWith(_disposables);
        // RunCommand is left out because its errors are handled above. For all the other commands
        // the message becomes RunStatus and the editor keeps running.
        Observable.Merge(
                AddNodeCommand.ThrownExceptions, AddFlowContractCommand.ThrownExceptions, AddScopeCommand.ThrownExceptions,
                EditNodeCommand.ThrownExceptions, RemoveSelectedNodesCommand.ThrownExceptions, SelectAllCommand.ThrownExceptions,
                UndoCommand.ThrownExceptions, RedoCommand.ThrownExceptions, ConnectCommand.ThrownExceptions,
                RemoveConnectionCommand.ThrownExceptions, NodesDragCompletedCommand.ThrownExceptions,
                CancelCommand.ThrownExceptions, ToggleBreakpointCommand.ThrownExceptions, RunNodeCommand.ThrownExceptions,
                ReplayNodeCommand.ThrownExceptions, ContinueCommand.ThrownExceptions, StepCommand.ThrownExceptions,
                AbortCommand.ThrownExceptions)
            .Subscribe(ex =>
            {
                RunStatus = ex.Message;
                Log.Error(ex, "Editor command failed");
            }).DisposeWith(_disposables);

        // Events can arrive on executor threads; scheduling onto the main thread keeps view-model
        // changes on the UI thread.
        _executor.Events.Subscribe(ev => RxSchedulers.MainThreadScheduler.Schedule(() => OnExecutionEvent(ev)))
            .DisposeWith(_disposables);
        _debug.DebugEvents.Subscribe(ev => RxSchedulers.MainThreadScheduler.Schedule(() => OnDebugEvent(ev)))
            .DisposeWith(_disposables);

        // The inspector follows the most recently selected node, and the canvas containers follow
        // the selection.
        SelectedNodes.CollectionChanged += (_, _) =>
        {
            // Each selection change rewrites IsSelected on every node. SelectedNode is the last
            // entry added: selecting A and then B shows B in the inspector.
            foreach (var node in Nodes) node.IsSelected = SelectedNodes.Contains(node);
            SelectedNode = SelectedNodes.LastOrDefault();
            RecomputeLastRunValues();
        };
        // Recomputed on both triggers because the inspector rows depend on both the selected node
        // and the last result.
        this.WhenAnyValue(x => x.LastResult).Subscribe(_ => RecomputeLastRunValues()).DisposeWith(_disposables);

        // The palette adds nodes through AddNodeCommand, so the palette path and direct calls
        // share the wizard flow.
        Palette = new NodePaletteViewModel(registry, AddNodeCommand);
        // The starting state becomes the baseline, with both history stacks empty.
        _currentSnapshot = CaptureSnapshot();
        UpdateFlowContractAvailability();
    }

    public NodePaletteViewModel Palette { get; }
    public Interaction<NodeWizardViewModel, bool> ShowWizard { get; }
    public Interaction<NodeRunInputsViewModel, bool> ShowRunInputs { get; }
    public Interaction<FlowRunInputsViewModel, bool> ShowFlowRunInputs { get; }
    public Interaction<ScopeDeleteConfirmViewModel, bool> ConfirmScopeDelete { get; }
    public Interaction<FlowContractDeleteConfirmViewModel, bool> ConfirmFlowContractDelete { get; }
    public GraphModel Graph { get; }

    /// <summary>
    /// Also fires on restores, so subscribers see undo, redo and loads as changes.
    /// </summary>
    public IObservable<Unit> Changed => _changed;
    /// <summary>
    /// Carries the id of the node whose wizard asked for its inner flow to be opened.
    /// </summary>
    public IObservable<string> OpenInnerFlowRequested => _openInnerFlowRequested;
    /// <summary>
    /// Raised after adds and pastes so the view can return keyboard focus to the canvas.
    /// </summary>
    public IObservable<Unit> CanvasFocusRequested => _canvasFocusRequested;
    public IReadOnlyDictionary<string, string> Variables => _variables;

    /// <summary>
    /// Records an undo step even when the value is unchanged.
    /// </summary>
    public void SetVariable(string name, string value)
    {
        _variables[name] = value;
        MarkChanged();
    }

    public bool RemoveVariable(string name)
    {
        // Only a removal that actually happened records an undo step and raises Changed.
        var removed = _variables.Remove(name);
        if (removed) MarkChanged();
        return removed;
    }

    public void HydrateVariables(IReadOnlyDictionary<string, string> variables)
    {
        // Replaces all variables without going through MarkChanged. ResetHistory then makes the
        // loaded graph and variables the new baseline with empty stacks.
        _variables.Clear();
        foreach (var (name, value) in variables) _variables[name] = value;
        ResetHistory();
    }

    /// <summary>
    /// Replaces the whole graph and the variables with <paramref name="graph"/> and
    /// <paramref name="variables"/>, as a restore from history does. The new contents become the
    /// current state without an undo step of their own.
    /// </summary>
    public void LoadFromDocument(GraphModel graph, IReadOnlyDictionary<string, string> variables)
    {
        // The snapshot is built completely, through the ToArray calls, before RestoreSnapshot
        // empties Graph, so the source model is read in full first.
        RestoreSnapshot(new EditorSnapshot(
            graph.Nodes.Select(n => new SnapshotNode(n.Id, n.TypeId, n.X, n.Y, new Dictionary<string, string>(n.Parameters, StringComparer.Ordinal))).ToArray(),
            graph.Connections.Select(c => new SnapshotConnection(c.Id, c.FromNode, c.FromPort, c.ToNode, c.ToPort, c.CapacityOverride)).ToArray(),
            new Dictionary<string, string>(variables, StringComparer.Ordinal)));
        // Only the baseline is replaced; both history stacks stay as they were.
        _currentSnapshot = CaptureSnapshot();
        PublishHistoryState();
    }

    /// <summary>
    /// Mirrors Graph.Nodes one-to-one by id; edits change the model first and then this collection.
    /// </summary>
    public ObservableCollection<NodeViewModel> Nodes { get; } = [];
    public ObservableCollection<ConnectionViewModel> Connections { get; } = [];
    /// <summary>
    /// The CollectionChanged handler in the constructor turns changes here into IsSelected flags,
    /// SelectedNode and the inspector rows.
    /// </summary>
    public ObservableCollection<NodeViewModel> SelectedNodes { get; } = [];

    NodeViewModel? _selectedNode;
    /// <summary>
    /// Set only by the selection handler, as the last entry of SelectedNodes, or null when nothing
    /// is selected.
    /// </summary>
    public NodeViewModel? SelectedNode
    {
        get => _selectedNode;
        private set => this.RaiseAndSetIfChanged(ref _selectedNode, value);
    }

    public ReactiveCommand<NodeDescriptor, Unit> AddNodeCommand { get; }
    public ReactiveCommand<Unit, Unit> AddFlowContractCommand { get; }
    public ReactiveCommand<Unit, Unit> AddScopeCommand { get; }
    public ReactiveCommand<NodeViewModel, Unit> EditNodeCommand { get; }
    public ReactiveCommand<Unit, Unit> RemoveSelectedNodesCommand { get; }
    public ReactiveCommand<Unit, Unit> SelectAllCommand { get; }
    public ReactiveCommand<Unit, Unit> UndoCommand { get; }
    public ReactiveCommand<Unit, Unit> RedoCommand { get; }
    public ReactiveCommand<(object a, object b), Unit> ConnectCommand { get; }
    public ReactiveCommand<ConnectionViewModel, Unit> RemoveConnectionCommand { get; }
    public ReactiveCommand<object, Unit> NodesDragCompletedCommand { get; }
    /// <summary>
    /// Produces the ExecutionResult that the run returns; that result also arrives separately as a
    /// GraphCompleted event and goes into LastResult.
    /// </summary>
    public ReactiveCommand<Unit, ExecutionResult> RunCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }
    public ReactiveCommand<NodeViewModel, Unit> ToggleBreakpointCommand { get; }
    public ReactiveCommand<NodeViewModel, Unit> RunNodeCommand { get; }
    public ReactiveCommand<NodeViewModel, Unit> ReplayNodeCommand { get; }
    public ReactiveCommand<Unit, Unit> ContinueCommand { get; }
    public ReactiveCommand<Unit, Unit> StepCommand { get; }
    public ReactiveCommand<Unit, Unit> AbortCommand { get; }

    bool _canUndo;
    public bool CanUndo
    {
        get => _canUndo;
        private set => this.RaiseAndSetIfChanged(ref _canUndo, value);
    }

    bool _canRedo;
    public bool CanRedo
    {
        get => _canRedo;
        private set => this.RaiseAndSetIfChanged(ref _canRedo, value);
    }

    bool _canAddFlowContract;
    public bool CanAddFlowContract
    {
        get => _canAddFlowContract;
        private set => this.RaiseAndSetIfChanged(ref _canAddFlowContract, value);
    }

    public bool IsBusy => _isBusy.Value;

    bool _isPaused;
    public bool IsPaused
    {
        get => _isPaused;
        private set => this.RaiseAndSetIfChanged(ref _isPaused, value);
    }

    NodeViewModel? _pausedNode;
    public NodeViewModel? PausedNode
    {
        get => _pausedNode;
        private set => this.RaiseAndSetIfChanged(ref _pausedNode, value);
    }

    /// <summary>
    /// The inputs reported by the current BreakpointHit, shown while paused and emptied by
    /// ClearPaused.
    /// </summary>
    IReadOnlyList<PortValueRow> _pausedInputs = [];
    public IReadOnlyList<PortValueRow> PausedInputs
    {
        get => _pausedInputs;
        private set => this.RaiseAndSetIfChanged(ref _pausedInputs, value);
    }

    /// <summary>
    /// Doubles as state: the run error handler compares it with "Aborted" to tell a debugger abort
    /// from a plain cancel.
    /// </summary>
    string _runStatus = "";
    public string RunStatus
    {
        get => _runStatus;
        private set => this.RaiseAndSetIfChanged(ref _runStatus, value);
    }

    ExecutionResult? _lastResult;
    public ExecutionResult? LastResult
    {
        get => _lastResult;
        private set
        {
            // HasOfficialResult and OfficialResultJson are computed from LastResult, so they are
            // raised here too for bindings to refresh.
            this.RaiseAndSetIfChanged(ref _lastResult, value);
            this.RaisePropertyChanged(nameof(HasOfficialResult));
            this.RaisePropertyChanged(nameof(OfficialResultJson));
        }
    }

    public bool HasOfficialResult => LastResult?.HasResult == true;
    /// <summary>
    /// An empty string when there is no last result or it has no official result.
    /// </summary>
    public string OfficialResultJson => LastResult?.HasResult == true
        ? CanonicalResultJson.Serialize(LastResult.Result!, true)
        : "";

    IReadOnlyList<PortValueRow> _lastRunValues = [];
    public IReadOnlyList<PortValueRow> LastRunValues
    {
        get => _lastRunValues;
        private set => this.RaiseAndSetIfChanged(ref _lastRunValues, value);
    }

    /// <summary>
    /// Viewport position and zoom are not part of the snapshots, so undo and redo leave the view
    /// where it is.
    /// </summary>
    Point _viewportLocation;
    public Point ViewportLocation
    {
        get => _viewportLocation;
        set => this.RaiseAndSetIfChanged(ref _viewportLocation, value);
    }

    double _viewportZoom = 1.0;
    public double ViewportZoom
    {
        get => _viewportZoom;
        set => this.RaiseAndSetIfChanged(ref _viewportZoom, value);
    }

    /// <summary>
    /// Returns null when nothing is selected. Only connections with both ends selected are copied:
    /// selecting A and B in A→B→C copies A→B but not B→C. Nodes follow Graph.Nodes order, not
    /// selection order.
    /// </summary>
    public string CopySelection()
    {
        if (SelectedNodes.Count == 0) return null;
        var selectedIds = SelectedNodes.Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
        var nodes = Graph.Nodes.Where(n => selectedIds.Contains(n.Id)).Select(n =>
            new ClipboardNode(n.Id, n.TypeId, n.X, n.Y, new Dictionary<string, string>(n.Parameters, StringComparer.Ordinal))).ToArray();
        var connections = Graph.Connections.Where(c => selectedIds.Contains(c.FromNode) && selectedIds.Contains(c.ToNode))
            .Select(c => new ClipboardConnection(c.FromNode, c.FromPort, c.ToNode, c.ToPort, c.CapacityOverride)).ToArray();
        // Connections carry no ids; the paste creates new ones.
        return JsonSerializer.Serialize(new ClipboardPayload(ClipboardFormat, 1, nodes, connections), ClipboardJson);
    }

    /// <summary>
    /// The reverse of <see cref="CopySelection"/>: adds the copied nodes under new ids, each paste
    /// offset a further 40 units down and right, with the connections between them, and selects
    /// them. Text that is not a selection in this format, or is over the size caps, is ignored.
    /// Unknown node types are skipped, and so is a flow contract node while the graph has one. A
    /// copied scope gets a new scope id, so the copy does not close or open the original's scope.
    /// </summary>
    public void PasteSelection(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        ClipboardPayload? payload;
        // Text that is not valid JSON ends the paste with no change and no message.
        try { payload = JsonSerializer.Deserialize<ClipboardPayload>(text, ClipboardJson); }
        catch (JsonException) { return; }
        // One pattern checks the format tag, version 1 and non-null lists; an empty node list or
        // counts above either cap also end the paste.
        if (payload is not { Format: ClipboardFormat, Version: 1, Nodes: not null, Connections: not null }
            || payload.Nodes.Count == 0
            || payload.Nodes.Count > ClipboardNodeLimit || payload.Connections.Count > ClipboardConnectionLimit)
            return;

        // Types the registry cannot build are skipped rather than failing the paste.
        var known = _registry.AvailableNodes.Select(d => d.TypeId).ToHashSet(StringComparer.Ordinal);
        // Read once, before any node is added. A paste into a graph without a contract can
        // therefore add both copied contract nodes, while a graph that already has one gets
        // neither.
        var hasContract = !CanAddFlowContract;
        // The first paste shifts by 40 and the second by 80, so a node copied at (100,100) lands
        // at (140,140) and then at (180,180).
        var offset = 40 * ++_pasteCount;
        // Maps each copied id to its new id. A repeated copied id is skipped, so each copied node
        // is added at most once.
        var ids = new Dictionary<string, string>(StringComparer.Ordinal);
        // Maps each copied scope id to its new one, named from the pasted opener's new node id.
        var scopes = new Dictionary<string, string>(StringComparer.Ordinal);
        var pasted = new List<NodeViewModel>();
        foreach (var node in payload.Nodes)
        {
            if (!known.Contains(node.TypeId) || ids.ContainsKey(node.Id)) continue;
            if (hasContract && (_registry.IsFlowEntry(node.TypeId) || _registry.IsFlowResult(node.TypeId))) continue;
            var model = Graph.AddNode(node.TypeId, node.X + offset, node.Y + offset);
            ids[node.Id] = model.Id;
            // Only parameters the new node already has are set; other names in the payload are
            // dropped, and null parameters count as none.
            foreach (var (name, value) in node.Parameters ?? new Dictionary<string, string>())
            {
                if (!model.Parameters.ContainsKey(name)) continue;
                model.SetParameter(name, value);
            }
            // An opener whose copied scopeId is "scope_n3" and whose new node id is n9 registers
            // "scope_n3" → "scope_n9".
            if (Boundary(model, "scopeId") is { } scopeId) scopes[scopeId] = "scope_" + model.Id;
        }
        if (ids.Count == 0) return;

        // A second pass after every node exists, so a closer listed before its opener still finds
        // the rename.
        foreach (var id in ids.Values)
        {
            var model = Graph.Nodes.First(n => n.Id == id);
            // Only scope ids recorded in scopes are rewritten; any other value stays as copied.
            foreach (var key in new[] { "scopeId", "closesScope" })
                if (Boundary(model, key) is { } scope && scopes.TryGetValue(scope, out var renamed))
                    model.SetParameter(key, renamed);
            // Ports are reconciled after the parameters are set, so parameter-dependent ports
            // exist before view models and connections are built.
            Graph.ReconcileInputs(id);
            Graph.ReconcileOutputs(id);
            var vm = BuildNodeVm(model);
            Nodes.Add(vm);
            pasted.Add(vm);
        }
        // Connections are restored only when both ends were pasted.
        foreach (var edge in payload.Connections)
        {
            if (!ids.TryGetValue(edge.FromNode, out var from) || !ids.TryGetValue(edge.ToNode, out var to)) continue;
            // A connection the graph refuses, for example to a port the new node lacks, is skipped
            // silently.
            if (!Graph.TryConnect(from, edge.FromPort, to, edge.ToPort, out var connection, out _, edge.CapacityOverride)) continue;
            var source = FindConnector(from, edge.FromPort, PortDirection.Output);
            var target = FindConnector(to, edge.ToPort, PortDirection.Input);
            if (source is not null && target is not null)
                Connections.Add(new ConnectionViewModel(connection!.Id, source, target, RemoveConnectionCommand));
        }

        // The pasted nodes replace the current selection, so they can be moved or deleted
        // together.
        SelectedNodes.Clear();
        foreach (var vm in pasted) SelectedNodes.Add(vm);
        RecomputeConnectedState();
        InvalidateRun();
        MarkChanged();
        _canvasFocusRequested.OnNext(Unit.Default);
    }

    /// <summary>
    /// Each Add raises CollectionChanged, so the selection handler runs once per node.
    /// </summary>
    private void SelectAllNodes()
    {
        SelectedNodes.Clear();
        foreach (var node in Nodes) SelectedNodes.Add(node);
    }

    /// <summary>
    /// The present state moves to redo and the previous one becomes current; RestoreSnapshot then
    /// rebuilds the model and the view from it.
    /// </summary>
    private void Undo()
    {
        if (_undo.Count == 0) return;
        _redo.Push(_currentSnapshot);
        _currentSnapshot = _undo.Pop();
        RestoreSnapshot(_currentSnapshot);
        PublishHistoryState();
    }

    private void Redo()
    {
        if (_redo.Count == 0) return;
        // PushBounded keeps _undo within HistoryLimit even after long undo and redo sequences.
        PushBounded(_undo, _currentSnapshot);
        _currentSnapshot = _redo.Pop();
        RestoreSnapshot(_currentSnapshot);
        PublishHistoryState();
    }

    /// <summary>
    /// Parameters and variables are copied into new ordinal dictionaries and the lists into arrays,
    /// so later edits cannot change a stored snapshot.
    /// </summary>
    private EditorSnapshot CaptureSnapshot() => new(
        Graph.Nodes.Select(n => new SnapshotNode(n.Id, n.TypeId, n.X, n.Y, new Dictionary<string, string>(n.Parameters, StringComparer.Ordinal))).ToArray(),
        Graph.Connections.Select(c => new SnapshotConnection(c.Id, c.FromNode, c.FromPort, c.ToNode, c.ToPort, c.CapacityOverride)).ToArray(),
        new Dictionary<string, string>(_variables, StringComparer.Ordinal));

    /// <summary>
    /// Clears the view collections, empties the model, then rebuilds nodes and connections under
    /// their stored ids and rebuilds the view through Hydrate. The history stacks are left to the
    /// caller.
    /// </summary>
    private void RestoreSnapshot(EditorSnapshot snapshot)
    {
        SelectedNodes.Clear(); Connections.Clear(); Nodes.Clear();
        // ToArray takes the ids first, so Graph.Nodes is not changed while it is enumerated.
        foreach (var id in Graph.Nodes.Select(n => n.Id).ToArray()) Graph.RemoveNode(id);
        _variables.Clear();
        foreach (var (name, value) in snapshot.Variables) _variables[name] = value;
        foreach (var node in snapshot.Nodes)
        {
            // Passing the stored id keeps ids stable, so the snapshot's connections and later
            // snapshots still match.
            var model = Graph.AddNode(node.TypeId, node.X, node.Y, node.Id);
            foreach (var (name, value) in node.Parameters) model.SetParameter(name, value);
            // Ports are reconciled after the parameters are restored, so connections to
            // parameter-dependent ports can be made again.
            Graph.ReconcileInputs(model.Id);
            Graph.ReconcileOutputs(model.Id);
        }
        foreach (var edge in snapshot.Connections)
        {
            // The stored connection id is passed back. Any refused connection throws, which
            // reaches the calling command's error handler.
            if (!Graph.TryConnect(edge.FromNode, edge.FromPort, edge.ToNode, edge.ToPort, out _, out var error, edge.CapacityOverride, edge.Id))
                throw new InvalidOperationException("Could not restore editor history: " + error);
        }
        // Raises Changed without MarkChanged, so a restore adds no undo entry of its own.
        Hydrate(); InvalidateRun(); _changed.OnNext(Unit.Default);
    }

    private void ResetHistory()
    {
        // Empties both stacks and makes the present state the baseline.
        _undo.Clear(); _redo.Clear(); _currentSnapshot = CaptureSnapshot(); PublishHistoryState();
    }

    private void PublishHistoryState()
    {
        CanUndo = _undo.Count > 0; CanRedo = _redo.Count > 0;
    }

    /// <summary>
    /// A Stack enumerates newest first, so Take keeps the newest HistoryLimit entries and pushing
    /// them back in reverse restores their order. With 101 entries only the oldest is dropped.
    /// </summary>
    private static void PushBounded(Stack<EditorSnapshot> stack, EditorSnapshot snapshot)
    {
        stack.Push(snapshot);
        if (stack.Count <= HistoryLimit) return;
        var trimmed = stack.Take(HistoryLimit).ToArray();
        stack.Clear();
        for (var i = trimmed.Length - 1; i >= 0; i--) stack.Push(trimmed[i]);
    }

    /// <summary>
    /// Callers change the model first and then call this: the previous snapshot is pushed, the new
    /// state captured, and redo cleared because a new edit starts a new branch.
    /// </summary>
    private void MarkChanged()
    {
        PushBounded(_undo, _currentSnapshot);
        _currentSnapshot = CaptureSnapshot();
        _redo.Clear();
        PublishHistoryState();
        RecomputeScopeBadges();
        UpdateFlowContractAvailability();
        _changed.OnNext(Unit.Default);
    }

    private void UpdateFlowContractAvailability()
    {
        // Any flow entry or flow result node disables adding another contract.
        CanAddFlowContract = !Graph.Nodes.Any(node => _registry.IsFlowEntry(node.TypeId) || _registry.IsFlowResult(node.TypeId));
    }

    /// <summary>
    /// Counts the members of each scope region. A node's badges are ordered from the smallest
    /// region, the innermost, outwards, with ties broken by ordinal id: a node in scope A with 5
    /// members and scope B with 2 shows B before A.
    /// </summary>
    private void RecomputeScopeBadges()
    {
        var membership = ScopeAnalysis.Compute(Graph, _registry).Membership;
        var regionSize = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (_, tags) in membership)
            foreach (var tag in tags)
                regionSize[tag] = regionSize.TryGetValue(tag, out var c) ? c + 1 : 1;
        foreach (var node in Nodes)
        {
            // Nodes that belong to no scope get an empty badge list, which clears badges left from
            // earlier edits.
            if (!membership.TryGetValue(node.Id, out var tags) || tags.Count == 0)
            {
                node.SetBadges(Array.Empty<ScopeBadgeViewModel>());
                continue;
            }
            var model = Graph.Nodes.FirstOrDefault(n => n.Id == node.Id);
            node.SetBadges(tags.OrderBy(s => regionSize.GetValueOrDefault(s, int.MaxValue))
                .ThenBy(s => s, StringComparer.Ordinal)
                .Select(s => new ScopeBadgeViewModel(s, RoleOf(model, s)))
                .ToList());
        }
    }

    /// <summary>
    /// A node is the Opener when its scopeId names the scope and the Closer when its closesScope
    /// does; any other member, or a missing model, is Interior.
    /// </summary>
    private static ScopeBadgeRole RoleOf(NodeModel? model, string scopeId)
    {
        if (model is null) return ScopeBadgeRole.Interior;
        if (Boundary(model, "scopeId") == scopeId) return ScopeBadgeRole.Opener;
        if (Boundary(model, "closesScope") == scopeId) return ScopeBadgeRole.Closer;
        return ScopeBadgeRole.Interior;
    }

    public void Dispose()
    {
        _disposables.Dispose();
    }

    /// <summary>
    /// Adds the entry and result pair as one edit. If building either fails, whatever was already
    /// added is removed from both model and view before the exception goes on.
    /// </summary>
    private void AddFlowContract()
    {
        if (!CanAddFlowContract) return;
        var (x, y) = NextPosition();
        NodeModel? inputModel = null, resultModel = null;
        NodeViewModel? inputVm = null, resultVm = null;
        try
        {
            inputModel = Graph.AddNode("flow.input", x, y);
            // The result node is placed 360 units to the right of the entry.
            resultModel = Graph.AddNode("flow.result", x + 360, y);
            inputVm = BuildNodeVm(inputModel);
            resultVm = BuildNodeVm(resultModel);
            Nodes.Add(inputVm); Nodes.Add(resultVm);
        }
        catch
        {
            if (inputModel is not null) Graph.RemoveNode(inputModel.Id);
            if (resultModel is not null) Graph.RemoveNode(resultModel.Id);
            if (inputVm is not null) Nodes.Remove(inputVm);
            if (resultVm is not null) Nodes.Remove(resultVm);
            throw;
        }
        InvalidateRun(); MarkChanged(); _canvasFocusRequested.OnNext(Unit.Default);
    }

    /// <summary>
    /// Adds a start and kill pair linked by one scope id, "scope_" plus the start node's id, kept
    /// in the opener's scopeId and the closer's closesScope. ScopePartner and RoleOf rely on that
    /// match.
    /// </summary>
    private void AddScope()
    {
        var (x, y) = NextPosition();
        var beginModel = Graph.AddNode("process.start", x, y);
        var scopeId = "scope_" + beginModel.Id;
        NodeModel? endModel = null;
        var beginVm = BuildNodeVm(beginModel);
        NodeViewModel? endVm = null;
        try
        {
            endModel = Graph.AddNode("process.kill", x + 240, y);
            endVm = BuildNodeVm(endModel);
            // Sets the value in both model and editor row, because the view model was built before
            // the parameter existed.
            SetModelParam(beginModel, beginVm, "scopeId", scopeId);
            SetModelParam(endModel, endVm, "closesScope", scopeId);
            Nodes.Add(beginVm); Nodes.Add(endVm);
        }
        catch
        {
            Graph.RemoveNode(beginModel.Id);
            if (endModel is not null) Graph.RemoveNode(endModel.Id);
            Nodes.Remove(beginVm);
            if (endVm is not null) Nodes.Remove(endVm);
            throw;
        }
        InvalidateRun(); MarkChanged(); _canvasFocusRequested.OnNext(Unit.Default);
    }

    private static void SetModelParam(NodeModel model, NodeViewModel vm, string name, string value)
    {
        model.SetParameter(name, value);
        var p = vm.Parameters.FirstOrDefault(p => p.Name == name);
        if (p is not null) p.Value = value;
    }

    /// <summary>
    /// Flow contract types go to AddFlowContract, so they are always added in pairs. Other nodes
    /// are added before the wizard opens, so it edits real model parameters.
    /// </summary>
    private async Task AddNodeAsync(NodeDescriptor descriptor)
    {
        if (_registry.IsFlowEntry(descriptor.TypeId) || _registry.IsFlowResult(descriptor.TypeId))
        {
            AddFlowContract(); return;
        }

        var (x, y) = NextPosition();
        var model = Graph.AddNode(descriptor.TypeId, x, y);
        var vm = BuildNodeVm(model);
        Nodes.Add(vm);

        var applied = false;
        var openInner = false;
        try
        {
            // isAdding is true and no connected ports are passed, since a new node has no
            // connections.
            var wizard = new NodeWizardViewModel(_definitions.GetDefinition(model.TypeId), model.Parameters, null, isAdding: true);
            var response = await ShowWizard.Handle(wizard);
            if (response)
            {
                ApplyValues(model, vm, wizard.GetValues());
                applied = true;
                openInner = wizard.InnerFlowRequested;
            }
        }
        finally
        {
            // A cancelled wizard, or an exception while it is open, removes the node and any
            // connections and view models it gained, and records no undo step.
            if (!applied)
            {
                foreach (var removed in Graph.RemoveNode(model.Id))
                {
                    var conn = Connections.FirstOrDefault(c => c.Id == removed.Id);
                    if (conn is not null) Connections.Remove(conn);
                }
                Nodes.Remove(vm);
                SelectedNodes.Remove(vm);
            }
        }
        if (applied)
        {
            InvalidateRun();
            MarkChanged();
            _canvasFocusRequested.OnNext(Unit.Default);
            // The inner flow request goes out after MarkChanged, so the node and its values are
            // already recorded when subscribers react.
            if (openInner) _openInnerFlowRequested.OnNext(model.Id);
        }
    }

    private async Task EditNodeAsync(NodeViewModel node)
    {
        if (node is null) return;
        var model = Graph.Nodes.FirstOrDefault(n => n.Id == node.Id);
        if (model is null) return;

        // Input port names that currently have incoming connections, passed to the wizard.
        var connected = new HashSet<string>(
            Graph.Connections.Where(c => c.ToNode == model.Id).Select(c => c.ToPort));
        var wizard = new NodeWizardViewModel(_definitions.GetDefinition(model.TypeId), model.Parameters, connected, isAdding: false);
        var response = await ShowWizard.Handle(wizard);
        if (response)
        {
            ApplyValues(model, node, wizard.GetValues());
            InvalidateRun();
            MarkChanged();
            // Editing can also ask for the inner flow, just as adding can.
            if (wizard.InnerFlowRequested) _openInnerFlowRequested.OnNext(model.Id);
        }
    }

    /// <summary>
    /// Reads the node's "flow" parameter. Returns false when the node does not exist or has no such
    /// parameter.
    /// </summary>
    public bool TryGetFlowParameter(string nodeId, out string value)
    {
        value = null!;
        var model = Graph.Nodes.FirstOrDefault(n => n.Id == nodeId);
        if (model is null || !model.Parameters.ContainsKey("flow")) return false;
        value = model.Parameters["flow"];
        return true;
    }

    /// <summary>
    /// Unknown node ids are ignored. Unlike the wizard path, ports are not refreshed, but the
    /// change still clears the run and records an undo step.
    /// </summary>
    public void SetNodeParameter(string nodeId, string name, string value)
    {
        var model = Graph.Nodes.FirstOrDefault(n => n.Id == nodeId);
        if (model is null) return;
        model.SetParameter(name, value);
        var vm = Nodes.FirstOrDefault(n => n.Id == nodeId);
        var p = vm?.Parameters.FirstOrDefault(p => p.Name == name);
        if (p is not null) p.Value = value;
        InvalidateRun();
        MarkChanged();
    }

    /// <summary>
    /// Writes each returned value to the model and to its editor row, then brings the ports up to
    /// date with the new parameters.
    /// </summary>
    private void ApplyValues(NodeModel model, NodeViewModel vm, IReadOnlyDictionary<string, string> values)
    {
        foreach (var (name, value) in values)
        {
            model.SetParameter(name, value);
            var p = vm.Parameters.FirstOrDefault(p => p.Name == name);
            if (p is not null) p.Value = value;
        }
        RefreshDynamicPorts(model, vm);
    }

    /// <summary>
    /// Reconciling returns the connections that lost a port; their view models are removed.
    /// Connectors that no longer match a model port are dropped, new ones are added, and remaining
    /// ones are kept, so existing connection view models stay attached to them.
    /// </summary>
    private void RefreshDynamicPorts(NodeModel model, NodeViewModel vm)
    {
        var removedEdgeIds = Graph.ReconcileInputs(model.Id)
            .Concat(Graph.ReconcileOutputs(model.Id))
            .Select(e => e.Id)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var edge in Connections.Where(e => removedEdgeIds.Contains(e.Id)).ToList())
            Connections.Remove(edge);

        var resolvedNames = model.Inputs.Select(p => p.Name).ToHashSet(StringComparer.Ordinal);
        foreach (var c in vm.Input.Where(c => !resolvedNames.Contains(c.PortName)).ToList())
        {
            vm.Input.Remove(c);
            var row = vm.Ports.FirstOrDefault(p => p.Direction == PortDirection.Input && p.Name == c.PortName);
            if (row is not null) vm.Ports.Remove(row);
        }

        var existing = vm.Input.Select(c => c.PortName).ToHashSet(StringComparer.Ordinal);
        foreach (var p in model.Inputs.Where(p => !existing.Contains(p.Name)))
        {
            vm.Input.Add(new ConnectorViewModel(vm, p.Name, PortDirection.Input, p.Name));
            vm.Ports.Add(new PortRowViewModel(p.Name, PortDirection.Input, p.Kind));
        }

        var resolvedOutputNames = model.Outputs.Select(p => p.Name).ToHashSet(StringComparer.Ordinal);
        foreach (var c in vm.Output.Where(c => !resolvedOutputNames.Contains(c.PortName)).ToList())
        {
            vm.Output.Remove(c);
            var row = vm.Ports.FirstOrDefault(p => p.Direction == PortDirection.Output && p.Name == c.PortName);
            if (row is not null) vm.Ports.Remove(row);
        }
        var existingOutputs = vm.Output.Select(c => c.PortName).ToHashSet(StringComparer.Ordinal);
        foreach (var p in model.Outputs.Where(p => !existingOutputs.Contains(p.Name)))
        {
            vm.Output.Add(new ConnectorViewModel(vm, p.Name, PortDirection.Output, p.Name));
            vm.Ports.Add(new PortRowViewModel(p.Name, PortDirection.Output, p.Kind));
        }

        // The port rows are rebuilt from the model at the end, so they list inputs and then
        // outputs in model order.
        vm.Ports.Clear();
        foreach (var p in model.Inputs) vm.Ports.Add(new PortRowViewModel(p.Name, PortDirection.Input, p.Kind));
        foreach (var p in model.Outputs) vm.Ports.Add(new PortRowViewModel(p.Name, PortDirection.Output, p.Kind));
        RecomputeConnectedState();
    }

    /// <summary>
    /// Builds connectors and port rows from the model's ports, and the breakpoint flag from the
    /// debugger, so a node restored by undo keeps a breakpoint set earlier.
    /// </summary>
    private NodeViewModel BuildNodeVm(NodeModel model)
    {
        var definition = _definitions.GetDefinition(model.TypeId);
        var vm = new NodeViewModel(model.Id, definition.Descriptor.DisplayName, new Point(model.X, model.Y))
        {
            HasBreakpoint = _debug.IsBreakpointSet(model.Id),
        };
        foreach (var p in model.Inputs)
            vm.Input.Add(new ConnectorViewModel(vm, p.Name, PortDirection.Input, p.Name));
        foreach (var p in model.Outputs)
            vm.Output.Add(new ConnectorViewModel(vm, p.Name, PortDirection.Output, p.Name));
        foreach (var p in model.Inputs)
            vm.Ports.Add(new PortRowViewModel(p.Name, PortDirection.Input, p.Kind));
        foreach (var p in model.Outputs)
            vm.Ports.Add(new PortRowViewModel(p.Name, PortDirection.Output, p.Kind));
        // Hidden parameters get no editor row. Secret editors are shown masked. Every
        // definition parameter must already exist in model.Parameters, or the indexer throws.
        foreach (var p in definition.Parameters)
        {
            if (p.Hidden) continue;
            var secret = ParameterEditorResolver.Resolve(p) == ParameterEditor.Secret;
            vm.Parameters.Add(new ParameterViewModel(p.Name, model.Parameters[p.Name], p.Label, secret));
        }
        return vm;
    }

    /// <summary>
    /// Appends to Nodes and Connections without clearing them, so they must start empty, as
    /// RestoreSnapshot ensures. A connection whose connectors are missing gets no view model but
    /// stays in the model.
    /// </summary>
    public void Hydrate()
    {
        foreach (var model in Graph.Nodes) Nodes.Add(BuildNodeVm(model));
        foreach (var edge in Graph.Connections)
        {
            var from = FindConnector(edge.FromNode, edge.FromPort, PortDirection.Output);
            var to = FindConnector(edge.ToNode, edge.ToPort, PortDirection.Input);
            if (from is not null && to is not null)
                Connections.Add(new ConnectionViewModel(edge.Id, from, to, RemoveConnectionCommand));
        }
        RecomputeConnectedState();
        RecomputeScopeBadges();
        UpdateFlowContractAvailability();
    }

    /// <summary>
    /// Looks a connector up by node id and port name; null when either is missing.
    /// </summary>
    private ConnectorViewModel? FindConnector(string nodeId, string portName, PortDirection direction)
    {
        var node = Nodes.FirstOrDefault(n => n.Id == nodeId);
        if (node is null) return null;
        return (direction == PortDirection.Output ? node.Output : node.Input)
            .FirstOrDefault(p => p.PortName == portName);
    }

    /// <summary>
    /// Slots 0 to 9 give (80,80), (120,120) … (440,440); the eleventh add returns to (80,80).
    /// </summary>
    private (double x, double y) NextPosition()
    {
        var slot = _addCount++ % 10;
        return (80 + slot * 40, 80 + slot * 40);
    }

    /// <summary>
    /// Scope boundaries and flow contract nodes are removed as pairs or not at all. Selecting only
    /// opener S and confirming removes S and its closer; declining keeps S. Non-boundary selected
    /// nodes are removed either way.
    /// </summary>
    private async Task RemoveSelectedNodesAsync()
    {
        var ids = SelectedNodes.Select(n => n.Id).ToList();
        if (ids.Count == 0) return;
        var partner = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var id in ids)
        {
            var model = Graph.Nodes.FirstOrDefault(n=>n.Id==id); if (model is null) continue;
            var p = ScopePartner(model); if (p is not null) partner[id] = p.Id;
        }
        var toRemove = new HashSet<string>(ids, StringComparer.Ordinal);
        // Any selected contract node brings the whole contract into the removal decision below.
        var selectedFlowNodes = ids.Select(id => Graph.Nodes.FirstOrDefault(n => n.Id == id))
            .Where(node => node is not null && (_registry.IsFlowEntry(node.TypeId) || _registry.IsFlowResult(node.TypeId)))
            .Cast<NodeModel>().ToList();
        if (partner.Count > 0)
        {
            if (await ConfirmScopeDelete.Handle(new ScopeDeleteConfirmViewModel(partner.Count))) foreach (var p in partner.Values) toRemove.Add(p);
            else foreach (var p in partner.Keys) toRemove.Remove(p);
        }
        if (selectedFlowNodes.Count > 0)
        {
            // All contract nodes in the graph are collected, so confirming removes the entry and
            // result together and declining keeps both.
            var flowIds = Graph.Nodes
                .Where(node => _registry.IsFlowEntry(node.TypeId) || _registry.IsFlowResult(node.TypeId))
                .Select(node => node.Id).ToArray();
            if (await ConfirmFlowContractDelete.Handle(new FlowContractDeleteConfirmViewModel()))
                foreach (var id in flowIds) toRemove.Add(id);
            else
                foreach (var id in flowIds) toRemove.Remove(id);
        }
        // Everything may have been declined, which leaves only the selection to clear and records
        // no undo step.
        if (toRemove.Count == 0) { SelectedNodes.Clear(); return; }
        foreach (var id in toRemove)
        {
            // The breakpoint is cleared before the node goes, so no breakpoint is left on a
            // removed id.
            _debug.SetBreakpoint(id, false);
            var removed = Graph.RemoveNode(id);
            foreach (var edge in removed)
            {
                var conn = Connections.FirstOrDefault(c => c.Id == edge.Id);
                if (conn is not null) Connections.Remove(conn);
            }
            var vm = Nodes.FirstOrDefault(n => n.Id == id);
            if (vm is not null) Nodes.Remove(vm);
        }
        SelectedNodes.Clear();
        RecomputeConnectedState();
        InvalidateRun();
        MarkChanged();
    }

    /// <summary>
    /// An opener finds the first other node that closes its scope, and a closer finds the first
    /// other node that opens it; null when there is none.
    /// </summary>
    private NodeModel ScopePartner(NodeModel model)
    {
        var beginId = Boundary(model,"scopeId");
        if (beginId is not null) return Graph.Nodes.FirstOrDefault(n => n.Id != model.Id && Boundary(n,"closesScope") == beginId);
        var endId = Boundary(model,"closesScope");
        return endId is null ? null : Graph.Nodes.FirstOrDefault(n => n.Id != model.Id && Boundary(n,"scopeId") == endId);
    }
    /// <summary>
    /// An empty value counts as no scope, the same as a missing parameter.
    /// </summary>
    private static string Boundary(NodeModel n,string key) => n.Parameters.TryGetValue(key,out var v) && !string.IsNullOrEmpty(v) ? v : null;

    /// <summary>
    /// The two ends may come in either order, so a drag from an input to an output also connects.
    /// Non-connector ends, or two ends of the same direction, do nothing.
    /// </summary>
    private void Connect((object a, object b) ends)
    {
        if (ends.a is not ConnectorViewModel x || ends.b is not ConnectorViewModel y)
            return;

        var source = x.Direction == PortDirection.Output ? x : y.Direction == PortDirection.Output ? y : null;
        var target = x.Direction == PortDirection.Input ? x : y.Direction == PortDirection.Input ? y : null;
        if (source is null || target is null)
            return;

        // A null result means the graph refused the connection; nothing else changes.
        var edge = Graph.Connect(source.Owner.Id, source.PortName, target.Owner.Id, target.PortName);
        if (edge is null) return;
        Connections.Add(new ConnectionViewModel(edge.Id, source, target, RemoveConnectionCommand));
        RecomputeConnectedState();
        InvalidateRun();
        MarkChanged();
    }

    private void RemoveConnection(ConnectionViewModel connection)
    {
        // The view and history change only when the model actually removed the connection.
        if (Graph.Disconnect(connection.Id))
        {
            Connections.Remove(connection);
            RecomputeConnectedState();
            InvalidateRun();
            MarkChanged();
        }
    }

    /// <summary>
    /// Writes every moved node back to the model, so a drag of several nodes is one undo step and a
    /// drag that moved nothing records none.
    /// </summary>
    private void SyncDraggedPositions()
    {
        var moved = false;
        foreach (var node in Nodes)
        {
            var model = Graph.Nodes.FirstOrDefault(n => n.Id == node.Id);
            if (model is null) continue;
            if (model.X != node.Location.X || model.Y != node.Location.Y)
            {
                Graph.MoveNode(node.Id, node.Location.X, node.Location.Y);
                moved = true;
            }
        }
        if (moved) MarkChanged();
    }

    private NodeViewModel? Find(string id) => Nodes.FirstOrDefault(n => n.Id == id);

    /// <summary>
    /// Events for ids with no view model, such as nodes removed during a run, are ignored.
    /// </summary>
    private void OnExecutionEvent(ExecutionEvent ev)
    {
        switch (ev)
        {
            case NodeStarted started:
                {
                    var n = Find(started.NodeId);
                    if (n is null) break;
                    n.Status = NodeExecutionState.Running;
                    n.Error = null;
                    break;
                }
            case NodeCompleted completed:
                {
                    var n = Find(completed.NodeId);
                    if (n is null) break;
                    n.Status = NodeExecutionState.Success;
                    break;
                }
            case NodeFailed failed:
                {
                    var n = Find(failed.NodeId);
                    if (n is null) break;
                    n.Status = NodeExecutionState.Failed;
                    n.Error = failed.Error;
                    break;
                }
            case NodeStatusReported status:
                {
                    var n = Find(status.NodeId);
                    if (n is null) break;
                    n.LiveStatus = status.Status;
                    break;
                }
            // Only nodes still Idle become Skipped, so nodes that ran keep their own state.
            case GraphCompleted gc:
                LastResult = gc.Result;
                foreach (var skippedId in gc.Result.SkippedNodeIds ?? Array.Empty<string>())
                {
                    var n = Find(skippedId);
                    if (n is not null && n.Status == NodeExecutionState.Idle) n.Status = NodeExecutionState.Skipped;
                }
                RunStatus = gc.Result.Status == ExecutionStatus.Success
                    ? $"Succeeded in {gc.Result.ElapsedMs} ms"
                    : $"Failed at {gc.Result.FailedNodeId}: {gc.Result.Error}";
                break;
        }
    }

    /// Runs the graph once, first prompting for flow input values when the graph
    /// holds a flow entry with outputs.
    private async Task<ExecutionResult> RunAsync(CancellationToken ct)
    {
        var known = _registry.AvailableNodes.Select(d => d.TypeId).ToHashSet(StringComparer.Ordinal);
        var flowEntry = Graph.Nodes.FirstOrDefault(
            node => known.Contains(node.TypeId) && _registry.Create(node.TypeId) is IFlowEntry);

        var invocation = FlowInvocation.Empty;
        if (flowEntry is not null && flowEntry.Outputs is { Count: > 0 } outputs)
        {
            var prompt = new FlowRunInputsViewModel(outputs);
            var confirmed = await ShowFlowRunInputs.Handle(prompt);
            // A declined prompt throws before any status is reset, so the previous results stay
            // and the error handler marks the run cancelled.
            if (!confirmed) throw new OperationCanceledException(ct);
            invocation = FlowInvocation.FromValues(prompt.GetValues());
        }

        // Statuses and LastResult are reset only once the run is going ahead.
        ResetStatuses();
        var options = ExecutionOptions.Default with
        {
            Variables = new DictionaryVariableSource(_variables),
            Debug = _debug,
            EmitNodeStatus = true,
        };
        // BeginRun gives the token for this run, derived from the command's token; EndRun in
        // finally pairs it even when the run fails or is cancelled.
        var runToken = _debug.BeginRun(ct);
        try
        {
            return await _executor.ExecuteAsync(Graph, invocation, options, runToken);
        }
        finally
        {
            _debug.EndRun();
        }
    }

    /// <summary>
    /// Runs when a full run stops. Running nodes return to Idle; Success, Failed, Skipped and
    /// Paused stay as they are.
    /// </summary>
    private void ClearLiveNodeState()
    {
        foreach (var n in Nodes)
        {
            n.LiveStatus = null;
            if (n.Status == NodeExecutionState.Running) n.Status = NodeExecutionState.Idle;
        }
    }

    private void ToggleBreakpoint(NodeViewModel node)
    {
        // The debugger's state is the source of truth, and the view flag follows it.
        var set = !_debug.IsBreakpointSet(node.Id);
        _debug.SetBreakpoint(node.Id, set);
        node.HasBreakpoint = set;
    }

    private void OnDebugEvent(DebugEvent ev)
    {
        switch (ev)
        {
            // The paused node, its inputs and the step commands are exposed until Resumed, Stepped
            // or Aborted arrives.
            case BreakpointHit hit:
            {
                var n = Find(hit.NodeId);
                if (n is null) break;
                n.Status = NodeExecutionState.Paused;
                PausedNode = n;
                PausedInputs = ToRows(hit.Inputs);
                IsPaused = true;
                RunStatus = "Paused at " + hit.NodeId;
                break;
            }
            case Resumed r:
            {
                var n = Find(r.NodeId);
                if (n is null) break;
                n.Status = NodeExecutionState.Running;
                ClearPaused();
                break;
            }
            case Stepped s:
            {
                var n = Find(s.NodeId);
                if (n is null) break;
                n.Status = NodeExecutionState.Running;
                ClearPaused();
                break;
            }
            // Sets "Aborted", which the run error handler keeps when the cancellation arrives.
            case Aborted:
                if (PausedNode is not null) PausedNode.Status = NodeExecutionState.Idle;
                ClearPaused();
                RunStatus = "Aborted";
                break;
        }
    }

    private void ClearPaused()
    {
        IsPaused = false;
        PausedNode = null;
        PausedInputs = Array.Empty<PortValueRow>();
    }

    /// <summary>
    /// Each input becomes an "in: name" row; a null value gives null text.
    /// </summary>
    private static IReadOnlyList<PortValueRow> ToRows(IReadOnlyDictionary<string, object?> inputs) =>
        inputs.Select(kv => new PortValueRow("in: " + kv.Key, kv.Value?.ToString())).ToList();

    /// <summary>
    /// Inputs come from the debugger's snapshot gathered from the last result's port values, or
    /// from none, and the user can edit them in the dialog; a declined dialog runs nothing.
    /// </summary>
    private async Task RunNodeAsync(NodeViewModel node)
    {
        var upstream = LastResult?.PortValues ?? new Dictionary<(string, string), object?>();
        var gathered = _debug.GatherSnapshotInputs(node.Id, Graph, upstream);
        var ports = node.Input.Select(p => p.PortName).ToList();
        var dlg = new NodeRunInputsViewModel(node.Title, ports, gathered);
        var ok = await ShowRunInputs.Handle(dlg);
        if (!ok) return;
        var options = ExecutionOptions.Default with
        {
            Variables = new DictionaryVariableSource(_variables),
        };
        // Uses no cancellation token, so CancelCommand, which serves full runs, cannot stop it.
        var runToken = _debug.BeginRun(CancellationToken.None);
        try
        {
            var result = await _debug.RunSingleAsync(node.Id, Graph, options, dlg.GetInputs(), runToken);
            ApplyNodeRunResult(node, result);
        }
        finally
        {
            _debug.EndRun();
        }
    }

    /// <summary>
    /// Needs a previous result to replay from; with none it does nothing.
    /// </summary>
    private async Task ReplayNodeAsync(NodeViewModel node)
    {
        if (LastResult is null) return;
        var options = ExecutionOptions.Default with
        {
            Variables = new DictionaryVariableSource(_variables),
        };
        var runToken = _debug.BeginRun(CancellationToken.None);
        try
        {
            var result = await _debug.ReplayAsync(node.Id, Graph, options, LastResult.PortValues, runToken);
            ApplyNodeRunResult(node, result);
        }
        finally
        {
            _debug.EndRun();
        }
    }

    /// <summary>
    /// On success the node's outputs are merged into a copy of the previous port values, and for
    /// each port the last payload wins: values [1, 2, 3] on "out" store 3. On failure LastResult is
    /// left as it was.
    /// </summary>
    private void ApplyNodeRunResult(NodeViewModel node, Evrizo.Core.Abstractions.NodeResult result)
    {
        if (result.Status == Evrizo.Core.Abstractions.NodeStatus.Failed)
        {
            node.Status = NodeExecutionState.Failed;
            node.Error = result.Error;
            RunStatus = "Node " + node.Id + " failed: " + result.Error;
        }
        else
        {
            node.Status = NodeExecutionState.Success;
            node.Error = null;
            var portValues = new Dictionary<(string, string), object?>(
                LastResult?.PortValues ?? new Dictionary<(string, string), object?>());
            foreach (var (port, values) in result.Outputs)
            {
                if (values.Count == 0) continue;
                portValues[(node.Id, port)] = values[^1].Payload;
            }
            // The merged values replace LastResult with a success status and zero elapsed time, so
            // later runs, replays and the inspector see them.
            LastResult = new ExecutionResult(ExecutionStatus.Success, portValues, 0, null);
            RunStatus = "Ran " + node.Id;
        }
    }

    /// <summary>
    /// Clears the statuses, live status, pause state and result left by the previous run before a
    /// new one.
    /// </summary>
    private void ResetStatuses()
    {
        foreach (var node in Nodes)
        {
            node.Status = NodeExecutionState.Idle;
            node.Error = null;
            node.LiveStatus = null;
        }
        ClearPaused();
        LastResult = null;
        RunStatus = "Running…";
    }

    /// <summary>
    /// Only Running and Paused nodes return to Idle; nodes that finished keep Success, Failed or
    /// Skipped.
    /// </summary>
    internal void MarkCancelled()
    {
        foreach (var node in Nodes)
            if (node.Status is NodeExecutionState.Running or NodeExecutionState.Paused) node.Status = NodeExecutionState.Idle;
        ClearPaused();
        RunStatus = "Cancelled";
    }

    /// <summary>
    /// Called after each graph edit, since the old statuses and port values no longer match the
    /// graph. Live status is left for ClearLiveNodeState.
    /// </summary>
    private void InvalidateRun()
    {
        foreach (var node in Nodes)
        {
            node.Status = NodeExecutionState.Idle;
            node.Error = null;
        }
        ClearPaused();
        LastResult = null;
        RunStatus = "";
    }

    /// <summary>
    /// An input row shows the value of the upstream output feeding it, through the first matching
    /// connection; unconnected inputs get no row. A missing key shows "(no value)" and a null value
    /// gives null text.
    /// </summary>
    private void RecomputeLastRunValues()
    {
        if (SelectedNode is null || LastResult is null) { LastRunValues = Array.Empty<PortValueRow>(); return; }
        var id = SelectedNode.Id;
        var values = LastResult.PortValues;
        var rows = new List<PortValueRow>();
        foreach (var port in SelectedNode.Input)
        {
            var conn = Graph.Connections.FirstOrDefault(c => c.ToNode == id && c.ToPort == port.PortName);
            if (conn is null) continue;
            var val = values.TryGetValue((conn.FromNode, conn.FromPort), out var v) ? v?.ToString() : "(no value)";
            rows.Add(new PortValueRow("in: " + port.PortName, val));
        }
        foreach (var port in SelectedNode.Output)
        {
            var val = values.TryGetValue((id, port.PortName), out var v) ? v?.ToString() : "(no value)";
            rows.Add(new PortValueRow("out: " + port.PortName, val));
        }
        LastRunValues = rows;
    }

    /// <summary>
    /// Indexes connections by both of their connectors, then updates every connector's IsConnected
    /// flag and context menu in one pass over Nodes.
    /// </summary>
    private void RecomputeConnectedState()
    {
        var wired = new HashSet<ConnectorViewModel>();
        var wiresByPort = new Dictionary<ConnectorViewModel, List<ConnectionViewModel>>();
        foreach (var conn in Connections)
        {
            wired.Add(conn.Source);
            wired.Add(conn.Target);
            if (!wiresByPort.TryGetValue(conn.Source, out var sourceList))
                sourceList = wiresByPort[conn.Source] = new List<ConnectionViewModel>();
            sourceList.Add(conn);
            if (!wiresByPort.TryGetValue(conn.Target, out var targetList))
                targetList = wiresByPort[conn.Target] = new List<ConnectionViewModel>();
            targetList.Add(conn);
        }
        foreach (var node in Nodes)
        {
            foreach (var p in node.Input)
            {
                p.IsConnected = wired.Contains(p);
                p.ContextMenuItems = BuildConnectorMenu(p, wiresByPort.GetValueOrDefault(p));
            }
            foreach (var p in node.Output)
            {
                p.IsConnected = wired.Contains(p);
                p.ContextMenuItems = BuildConnectorMenu(p, wiresByPort.GetValueOrDefault(p));
            }
        }
    }

    /// <summary>
    /// No wires gives no menu; one wire gives a single "Delete connection" item; several give a
    /// submenu naming the far end of each, such as "→ Title • port" for each target of an output.
    /// </summary>
    private IReadOnlyList<MenuItemViewModel> BuildConnectorMenu(ConnectorViewModel port, List<ConnectionViewModel>? wires)
    {
        if (wires is null || wires.Count == 0) return Array.Empty<MenuItemViewModel>();
        if (wires.Count == 1)
            return [new MenuItemViewModel { Header = "Delete connection", Command = RemoveConnectionCommand, CommandParameter = wires[0] }];
        var items = new List<MenuItemViewModel>(wires.Count);
        foreach (var w in wires)
        {
            var other = port.Direction == PortDirection.Output ? w.Target : w.Source;
            var arrow = port.Direction == PortDirection.Output ? "→" : "←";
            items.Add(new MenuItemViewModel
            {
                Header = $"{arrow} {other.Owner.Title} • {other.PortName}",
                Command = RemoveConnectionCommand,
                CommandParameter = w,
            });
        }
        return [new MenuItemViewModel { Header = "Delete connection", Items = items }];
    }

    /// <summary>
    /// The clipboard shape: a format tag, a version and the copied nodes and connections, written
    /// and read with ClipboardJson.
    /// </summary>
    private sealed record ClipboardPayload(string Format, int Version, IReadOnlyList<ClipboardNode> Nodes, IReadOnlyList<ClipboardConnection> Connections);

    private sealed record ClipboardNode(string Id, string TypeId, double X, double Y, IReadOnlyDictionary<string, string> Parameters);

    private sealed record ClipboardConnection(string FromNode, string FromPort, string ToNode, string ToPort, int? CapacityOverride);

    /// <summary>
    /// One full editor state used for undo, redo and document loads; its connections keep their ids
    /// so restores rebuild them unchanged.
    /// </summary>
    private sealed record EditorSnapshot(IReadOnlyList<SnapshotNode> Nodes, IReadOnlyList<SnapshotConnection> Connections, IReadOnlyDictionary<string, string> Variables);

    private sealed record SnapshotNode(string Id, string TypeId, double X, double Y, IReadOnlyDictionary<string, string> Parameters);

    private sealed record SnapshotConnection(string Id, string FromNode, string FromPort, string ToNode, string ToPort, int? CapacityOverride);
}
