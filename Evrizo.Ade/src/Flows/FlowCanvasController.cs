/*
 * Keeps view-models for the open flow graph in step with a FlowDocument and turns canvas gestures
 * into graph edits. Each edit serializes the document before it changes anything. On success it
 * pushes that text onto the undo stack, patches the observable Nodes and Connections collections
 * in place, and raises GraphEdited. Undo and redo swap whole serialized texts and reload them
 * through LoadFromText with history kept, which rebuilds every view-model and restores the
 * selection by node id. Selection flows through SelectedNodes, whose change handler drives
 * SelectedNode and SelectionChanged. Port IsConnected flags are recomputed from Connections after
 * each edge change.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using Avalonia;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Graph;
using Evrizo.Core.Layout;
using Evrizo.Core.Serialization;
using Evrizo.Shared.Ade;
using ReactiveUI;

namespace Evrizo.Ade.Flows;

/// <summary>The materialized view-models of the open flow plus the edit
/// operations the view binds to — every mutation is one undoable step.</summary>
public sealed class FlowCanvasController : ReactiveObject
{
    /// <summary>
    /// PushUndo drops the oldest snapshot once the undo stack exceeds this count, so at most 40
    /// undo steps are kept.
    /// </summary>
    private const int MaxUndoDepth = 40;
    private readonly FlowMetadataRegistry registry;
    private readonly GraphSerializer serializer = new();
    private readonly Action<FlowNodeViewModel> toggleBreakpoint;
    /// <summary>
    /// Each entry is the full serialized text of the document, with the newest at the end.
    /// </summary>
    private readonly List<string> undoStack = new();
    private readonly List<string> redoStack = new();
    /// <summary>
    /// Edits mutate this document's Graph in place; load, undo and redo replace the whole object.
    /// </summary>
    private FlowDocument document;
    private FlowNodeViewModel? selectedNode;
    private Point viewportLocation;
    private double viewportZoom = 1.0;
    private string parseError = "";
    private string actionError = "";

    public FlowCanvasController(FlowMetadataRegistry registry, Action<FlowNodeViewModel> toggleBreakpoint)
    {
        this.registry = registry;
        this.toggleBreakpoint = toggleBreakpoint;
        // Starting from an empty document lets Document and Serialize work before any load.
        document = EmptyDocument("flow");
        // Any change to SelectedNodes, whether from the view or from SelectSingle, goes through
        // OnSelectionChanged to update SelectedNode.
        SelectedNodes.CollectionChanged += OnSelectionChanged;
        // The view passes two untyped objects; Connect ignores the pair unless both are
        // connectors.
        ConnectCommand = ReactiveCommand.Create<(object? Source, object? Target)>(Connect);
        RemoveConnectionCommand = ReactiveCommand.Create<FlowConnectionViewModel>(RemoveConnection);
        NodesDragCompletedCommand = ReactiveCommand.Create<object?>(_ => SyncDraggedPositions());
        DeleteSelectedCommand = ReactiveCommand.Create(RemoveSelectedNodes);
        // CanUndo and CanRedo are computed, so these commands only re-enable because NotifyHistory
        // raises change notifications for them.
        UndoCommand = ReactiveCommand.Create(Undo, this.WhenAnyValue(x => x.CanUndo));
        RedoCommand = ReactiveCommand.Create(Redo, this.WhenAnyValue(x => x.CanRedo));
    }

    // ── the materialized graph ───────────────────────────────────

    public ObservableCollection<FlowNodeViewModel> Nodes { get; } = new();
    /// <summary>
    /// Can hold several nodes through multi-select, but SelectedNode follows only the first.
    /// </summary>
    public ObservableCollection<FlowNodeViewModel> SelectedNodes { get; } = new();
    public ObservableCollection<FlowConnectionViewModel> Connections { get; } = new();
    public FlowDocument Document => document;

    // ── commands and selection state ─────────────────────────────

    public ReactiveCommand<(object? Source, object? Target), Unit> ConnectCommand { get; }
    public ReactiveCommand<FlowConnectionViewModel, Unit> RemoveConnectionCommand { get; }
    public ReactiveCommand<object?, Unit> NodesDragCompletedCommand { get; }
    public ReactiveCommand<Unit, Unit> DeleteSelectedCommand { get; }
    public ReactiveCommand<Unit, Unit> UndoCommand { get; }
    public ReactiveCommand<Unit, Unit> RedoCommand { get; }

    public FlowNodeViewModel? SelectedNode
    {
        get => selectedNode;
        private set => this.RaiseAndSetIfChanged(ref selectedNode, value);
    }

    public Point ViewportLocation { get => viewportLocation; set => this.RaiseAndSetIfChanged(ref viewportLocation, value); }
    public double ViewportZoom { get => viewportZoom; set => this.RaiseAndSetIfChanged(ref viewportZoom, value); }

    /// <summary>The raw-text parse problem, or empty.</summary>
    public string ParseError
    {
        get => parseError;
        private set => this.RaiseAndSetIfChanged(ref parseError, value);
    }

    /// <summary>Set when an edit was rejected; cleared by the next successful edit.</summary>
    public string ActionError { get => actionError; private set => this.RaiseAndSetIfChanged(ref actionError, value); }

    /// <summary>
    /// These three are derived, so SetParseError and NotifyHistory raise their change notifications
    /// explicitly.
    /// </summary>
    public bool HasParseError => ParseError.Length > 0;
    public bool CanUndo => undoStack.Count > 0;
    public bool CanRedo => redoStack.Count > 0;

    /// <summary>Fires after every mutation — edits, moves, layout, undo — so
    /// the owner can save and update its dirty state.</summary>
    public event Action? GraphEdited;

    /// <summary>The parameter panel's selection target.</summary>
    public event Action<FlowNodeViewModel?>? SelectionChanged;

    /// <summary>The model behind a materialized node.</summary>
    public NodeModel? FindModel(string nodeId) => document.Graph.Nodes.FirstOrDefault(n => n.Id == nodeId);

    // ── load / serialize ─────────────────────────────────────────

    public bool LoadFromText(string text, string fallbackName, bool clearHistory = true)
    {
        ActionError = "";
        // Blank or whitespace text is not a parse error; it yields a fresh empty document named
        // fallbackName.
        if (string.IsNullOrWhiteSpace(text))
        {
            document = EmptyDocument(fallbackName);
            RebuildFromDocument();
            SetParseError("");
            if (clearHistory) ClearHistory();
            return true;
        }
        try
        {
            var loaded = serializer.Deserialize(text, registry.Registry);
            // Auto-layout runs only when the text had no UI section and there are nodes; a node
            // missing from the layout result keeps its deserialized coordinates.
            if (loaded.UiOmitted && loaded.Graph.Nodes.Count > 0)
            {
                // The rule: a missing or empty UI is never an error — generate.
                var positions = LayeredLayout.Compute(loaded.Graph);
                foreach (var node in loaded.Graph.Nodes)
                    if (positions.TryGetValue(node.Id, out var location))
                        loaded.Graph.MoveNode(node.Id, location.X, location.Y);
            }
            // The document is replaced only after parsing and layout succeed; on a caught failure
            // the previous document and view-models stay, and only ParseError changes.
            document = loaded;
            RebuildFromDocument();
            SetParseError("");
            if (clearHistory) ClearHistory();
            return true;
        }
        catch (Exception failure) when (failure is FlowFormatException or UnknownNodeTypeException or ArgumentException)
        {
            SetParseError(failure.Message);
            return false;
        }
    }

    // ── edits ────────────────────────────────────────────────────

    public FlowNodeViewModel? AddNode(string typeId, Point location)
    {
        ActionError = "";
        // The snapshot is taken before mutating, but it is pushed only after AddNode and
        // GetDefinition return, so a rejected type adds no undo step.
        var snapshot = Serialize();
        try
        {
            // Coordinates are rounded to whole units; a drop at (120.6, 40.2) is stored as (121,
            // 40).
            var model = document.Graph.AddNode(typeId, Math.Round(location.X), Math.Round(location.Y));
            var descriptor = registry.Registry.GetDefinition(typeId).Descriptor;
            PushUndo(snapshot);
            var node = new FlowNodeViewModel(model, descriptor, toggleBreakpoint);
            Nodes.Add(node);
            // The new node becomes the sole selection, which reaches the parameter panel through
            // OnSelectionChanged.
            SelectSingle(node);
            GraphEdited?.Invoke();
            return node;
        }
        catch (Exception failure) when (failure is ArgumentException or UnknownNodeTypeException)
        {
            ActionError = failure.Message;
            return null;
        }
    }

    public void UpdateParameter(string nodeId, string name, string value)
    {
        var model = FindModel(nodeId);
        var view = Nodes.FirstOrDefault(n => n.Id == nodeId);
        if (model == null || view == null) return;
        // An unchanged value, compared ordinally, returns before taking a snapshot, so retyping
        // the same text records no undo step.
        if (string.Equals(model.Parameters.GetValueOrDefault(name), value, StringComparison.Ordinal))
            return;
        var snapshot = Serialize();
        try
        {
            model.SetParameter(name, value);
            // A parameter can change a node's port set; both reconcile calls return connections
            // that no longer fit, and their ids are used to drop the matching wires.
            var dropped = document.Graph.ReconcileInputs(nodeId)
                .Concat(document.Graph.ReconcileOutputs(nodeId))
                .Select(c => c.Id).ToHashSet();
            PushUndo(snapshot);
            view.SyncPorts(model);
            if (dropped.Count > 0)
            {
                // Iterating backwards keeps RemoveAt from shifting items not yet visited.
                for (var i = Connections.Count - 1; i >= 0; i--)
                    if (dropped.Contains(Connections[i].Id))
                        Connections.RemoveAt(i);
                RecomputeConnected();
            }
            // The error is cleared only on success here, so the early returns above leave an
            // earlier message visible.
            ActionError = "";
            GraphEdited?.Invoke();
        }
        catch (ArgumentException failure)
        {
            ActionError = failure.Message;
        }
    }

    public void RemoveSelectedNodes()
    {
        if (SelectedNodes.Count == 0) return;
        var snapshot = Serialize();
        // The selection is copied first because it is cleared before the removal loop.
        var removed = SelectedNodes.ToArray();
        PushUndo(snapshot);
        SelectedNodes.Clear();
        foreach (var node in removed)
        {
            // RemoveNode returns the connections attached to the node, and their wires are removed
            // by id.
            var dropped = document.Graph.RemoveNode(node.Id).Select(c => c.Id).ToHashSet();
            for (var i = Connections.Count - 1; i >= 0; i--)
                if (dropped.Contains(Connections[i].Id))
                    Connections.RemoveAt(i);
            Nodes.Remove(node);
        }
        // Port flags are recomputed once, after all removals.
        RecomputeConnected();
        GraphEdited?.Invoke();
    }

    public void Organize()
    {
        // An empty graph does nothing and records no undo step.
        if (document.Graph.Nodes.Count == 0) return;
        // The undo step is recorded even if the layout leaves every node where it was.
        PushUndo(Serialize());
        var positions = LayeredLayout.Compute(document.Graph);
        // Both the model and the view-model are moved here, unlike a drag, where the view moves
        // first and SyncDraggedPositions copies positions later.
        foreach (var node in Nodes)
            if (positions.TryGetValue(node.Id, out var location))
            {
                document.Graph.MoveNode(node.Id, location.X, location.Y);
                node.Location = new Point(location.X, location.Y);
            }
        GraphEdited?.Invoke();
    }

    public void SelectNode(string nodeId)
    {
        var node = Nodes.FirstOrDefault(n => n.Id == nodeId);
        if (node == null) return;
        SelectSingle(node);
        // Scrolls so the node sits 180 right of and 120 below the viewport corner, clamped at
        // zero; a node at (100, 300) gives a viewport at (0, 180).
        ViewportLocation = new Point(Math.Max(0, node.Location.X - 180), Math.Max(0, node.Location.Y - 120));
    }

    /// <summary>Paints the execution highlight from a run snapshot (null clears).</summary>
    public void ApplyRun(FlowRunView? run, IReadOnlySet<string> breakpoints)
    {
        // A null run leaves byNodeId null, so every node gets a null snapshot and is not paused,
        // clearing highlights; breakpoint flags are still applied.
        var byNodeId = run?.Nodes.ToDictionary(n => n.NodeId, StringComparer.Ordinal);
        foreach (var node in Nodes)
        {
            FlowNodeSnapshot? snapshot = null;
            byNodeId?.TryGetValue(node.Id, out snapshot);
            // Only the node whose id equals PausedNodeId is marked, and only while the state
            // string is exactly "paused".
            var paused = run?.State == "paused" && run.PausedNodeId == node.Id;
            node.ApplyStatus(snapshot, paused, breakpoints.Contains(node.Id));
        }
    }

    public string Serialize() => serializer.Serialize(document);

    // ── connect / remove ─────────────────────────────────────────

    private void Connect((object? Source, object? Target) pair)
    {
        ActionError = "";
        // Non-connector values return silently, with the error already cleared.
        if (pair.Source is not FlowConnectorViewModel a || pair.Target is not FlowConnectorViewModel b) return;
        // Normalise the drag direction: the model wants output -> input.
        var (output, input) = a.IsInput == b.IsInput
            ? (null, null)
            : (a.IsInput ? b : a, a.IsInput ? a : b);
        // Two inputs or two outputs produce nulls and are dropped without an error message;
        // dragging from input a to output b gives output = b and input = a.
        if (output == null || input == null) return;
        var snapshot = Serialize();
        // On rejection no undo step is pushed, and a null reason falls back to a generic message.
        if (!document.Graph.TryConnect(output.Owner.Id, output.PortName,
            input.Owner.Id, input.PortName, out var connection, out var reason) || connection == null)
        {
            ActionError = reason ?? "Connection rejected.";
            return;
        }
        PushUndo(snapshot);
        // Every wire shares RemoveConnectionCommand, so the view can remove it through the wire
        // itself.
        Connections.Add(new FlowConnectionViewModel(connection.Id, output, input, RemoveConnectionCommand));
        RecomputeConnected();
        GraphEdited?.Invoke();
    }

    private void RemoveConnection(FlowConnectionViewModel connection)
    {
        var snapshot = Serialize();
        // When Disconnect returns false, the snapshot is discarded and history is left untouched.
        if (!document.Graph.Disconnect(connection.Id)) return;
        PushUndo(snapshot);
        Connections.Remove(connection);
        RecomputeConnected();
        GraphEdited?.Invoke();
    }

    /// <summary>End of a node drag: copy the moved positions into the document
    /// once — never per frame inside the model (positions are UI data).</summary>
    private void SyncDraggedPositions()
    {
        var changed = false;
        var snapshot = Serialize();
        foreach (var node in Nodes)
        {
            var model = FindModel(node.Id);
            if (model == null) continue;
            // Positions are rounded and compared with a half-unit tolerance: a node dragged from
            // 100 to 100.3 rounds back to 100 and is skipped, while 100.6 is stored as 101.
            var x = Math.Round(node.Location.X);
            var y = Math.Round(node.Location.Y);
            if (Math.Abs(model.X - x) < 0.5 && Math.Abs(model.Y - y) < 0.5) continue;
            document.Graph.MoveNode(node.Id, x, y);
            changed = true;
        }
        // A drag with no real movement adds no undo step and raises no GraphEdited.
        if (!changed) return;
        PushUndo(snapshot);
        GraphEdited?.Invoke();
    }

    // ── undo ─────────────────────────────────────────────────────

    private void Undo()
    {
        if (undoStack.Count == 0) return;
        // The current text goes onto the redo stack before reloading, so Redo can return to it.
        var current = Serialize();
        var previous = undoStack[^1];
        undoStack.RemoveAt(undoStack.Count - 1);
        redoStack.Add(current);
        // clearHistory is false so both stacks survive the reload; the name fallback matters only
        // if the snapshot text is blank.
        LoadFromText(previous, document.Metadata.Name ?? "flow", clearHistory: false);
        NotifyHistory();
        GraphEdited?.Invoke();
    }

    private void Redo()
    {
        if (redoStack.Count == 0) return;
        var current = Serialize();
        var next = redoStack[^1];
        redoStack.RemoveAt(redoStack.Count - 1);
        // This push bypasses PushUndo, so the redo stack is not cleared and the depth cap is not
        // applied here.
        undoStack.Add(current);
        LoadFromText(next, document.Metadata.Name ?? "flow", clearHistory: false);
        NotifyHistory();
        GraphEdited?.Invoke();
    }

    // ── internals ────────────────────────────────────────────────

    private void RebuildFromDocument()
    {
        // The selection is remembered by id because every view-model instance is about to be
        // replaced.
        var selectedId = SelectedNode?.Id;
        SelectedNodes.Clear();
        Connections.Clear();
        Nodes.Clear();
        var byId = new Dictionary<string, FlowNodeViewModel>(StringComparer.Ordinal);
        foreach (var model in document.Graph.Nodes)
        {
            var descriptor = registry.Registry.GetDefinition(model.TypeId).Descriptor;
            var view = new FlowNodeViewModel(model, descriptor, toggleBreakpoint);
            Nodes.Add(view);
            byId[model.Id] = view;
        }
        foreach (var edge in document.Graph.Connections)
        {
            // An edge whose node or port has no view-model is skipped without an error.
            if (!byId.TryGetValue(edge.FromNode, out var a) || !byId.TryGetValue(edge.ToNode, out var b))
                continue;
            var output = a.Output.FirstOrDefault(p => p.PortName == edge.FromPort);
            var input = b.Input.FirstOrDefault(p => p.PortName == edge.ToPort);
            if (output != null && input != null)
                Connections.Add(new FlowConnectionViewModel(edge.Id, output, input, RemoveConnectionCommand));
        }
        RecomputeConnected();
        if (selectedId != null && byId.TryGetValue(selectedId, out var reselect))
            SelectSingle(reselect);
    }

    private void SelectSingle(FlowNodeViewModel node)
    {
        // IsSelected flags and SelectedNodes are both rewritten so the view's highlight and the
        // collection agree.
        foreach (var other in Nodes) other.IsSelected = ReferenceEquals(other, node);
        // Clear followed by Add raises two collection changes, so OnSelectionChanged can see null
        // first and then the node.
        SelectedNodes.Clear();
        SelectedNodes.Add(node);
    }

    /// <summary>The parameter panel tracks a single selected node: ctrl/shift
    /// selections beyond the first are delete-only targets.</summary>
    private void OnSelectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        var first = SelectedNodes.FirstOrDefault();
        // SelectionChanged fires only when the first element's identity changes, so adding extra
        // nodes with ctrl or shift does not re-notify the panel.
        if (ReferenceEquals(SelectedNode, first)) return;
        SelectedNode = first;
        SelectionChanged?.Invoke(first);
    }

    /// <summary>
    /// All flags are reset and then set from Connections, so a port shared by several wires stays
    /// connected until its last wire goes.
    /// </summary>
    private void RecomputeConnected()
    {
        foreach (var node in Nodes)
        {
            foreach (var port in node.Input) port.IsConnected = false;
            foreach (var port in node.Output) port.IsConnected = false;
        }
        foreach (var edge in Connections)
        {
            edge.Source.IsConnected = true;
            edge.Target.IsConnected = true;
        }
    }

    private void PushUndo(string snapshot)
    {
        undoStack.Add(snapshot);
        // The oldest snapshot sits at index 0; the 41st push discards it.
        if (undoStack.Count > MaxUndoDepth) undoStack.RemoveAt(0);
        // Any new edit makes the redo history meaningless, so it is cleared.
        redoStack.Clear();
        NotifyHistory();
    }

    private void ClearHistory()
    {
        undoStack.Clear();
        redoStack.Clear();
        NotifyHistory();
    }

    private void NotifyHistory()
    {
        this.RaisePropertyChanged(nameof(CanUndo));
        this.RaisePropertyChanged(nameof(CanRedo));
    }

    private void SetParseError(string message)
    {
        ParseError = message;
        this.RaisePropertyChanged(nameof(HasParseError));
    }

    private FlowDocument EmptyDocument(string name)
    {
        // A new document gets a hyphen-free GUID id, the same instant as both timestamps, and YAML
        // as its format.
        var now = DateTimeOffset.UtcNow;
        return new(
            new FlowMetadata(Guid.NewGuid().ToString("N"), name, "", now, now),
            new GraphModel(registry.Registry),
            new Dictionary<string, string>())
        { Format = FlowFormat.Yaml };
    }
}
