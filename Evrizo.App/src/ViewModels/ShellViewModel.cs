using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using Autofac.Features.OwnedInstances;
using Evrizo.App.Services;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Graph;
using Evrizo.Core.Ids;
using Evrizo.Core.Project;
using Evrizo.Core.Serialization;
using ReactiveUI;

namespace Evrizo.App.ViewModels;

public sealed partial class ShellViewModel : ReactiveObject, IDisposable
{
    public Interaction<Unit, string?> OpenFlow { get; } = new();
    public Interaction<string, string?> SaveFlowAs { get; } = new();
    public Interaction<Unit, SaveDiscardCancel> ConfirmUnsaved { get; } = new();
    public Interaction<string, Unit> ShowError { get; } = new();
    public Interaction<SettingsViewModel, Unit> ShowSettings { get; } = new();
    public Interaction<ProjectConfigViewModel, Unit> ShowProjectConfig { get; } = new();
    public Interaction<Unit, string?> OpenProjectFolder { get; } = new();
    public Interaction<Unit, NewProjectRequest?> ShowNewProject { get; } = new();

    public ReactiveCommand<Unit, Unit> NewCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenCommand { get; }
    public ReactiveCommand<Unit, Unit> SaveCommand { get; }
    public ReactiveCommand<Unit, Unit> SaveAsCommand { get; }
    public ReactiveCommand<FlowDocumentViewModel, Unit> CloseTabCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenSettingsCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenProjectConfigCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenProjectCommand { get; }
    public ReactiveCommand<Unit, Unit> NewProjectCommand { get; }
    public ReactiveCommand<Unit, Unit> ApplyUpdateCommand { get; }
    public ReactiveCommand<Unit, Unit> ShowCodeCommand { get; }
    public ReactiveCommand<Unit, Unit> ShowCanvasCommand { get; }
    public ReactiveCommand<Unit, Unit> RevertCodeCommand { get; }

    private bool _updateAvailable;

    /// <summary>True once an update has been downloaded and the toolbar should offer it.</summary>
    public bool UpdateAvailable
    {
        get => _updateAvailable;
        set => this.RaiseAndSetIfChanged(ref _updateAvailable, value);
    }

    private static readonly IReadOnlyDictionary<string, string> EmptyVariables = new Dictionary<string, string>();

    private readonly Func<GraphModel, Owned<GraphEditorViewModel>> _editorFactory;
    private readonly INodeDefinitionProvider _definitions;
    private readonly IFlowFileService _files;
    private readonly FlowSourceCodec _source;
    private readonly TimeProvider _clock;
    private readonly IDisposable? _projectExplorerSubscription;
    private readonly SerialDisposable _activeProxy = new();

    public ShellViewModel(Func<GraphModel, Owned<GraphEditorViewModel>> editorFactory,
        INodeDefinitionProvider definitions, IFlowFileService files, FlowSourceCodec source,
        TimeProvider clock, Func<SettingsViewModel> settingsFactory,
        Func<GraphEditorViewModel, ProjectConfigViewModel> projectConfigFactory,
        UpdateService updates,
        ProjectExplorerViewModel? projectExplorer = null,
        ProjectScaffold? projectScaffold = null)
    {
        _editorFactory = editorFactory;
        _definitions = definitions;
        _files = files;
        _source = source;
        _clock = clock;
        ProjectExplorer = projectExplorer;
        _projectScaffold = projectScaffold;

        NewCommand = ReactiveCommand.Create(NewDocument);
        OpenCommand = ReactiveCommand.CreateFromTask(OpenAsync);
        SaveCommand = ReactiveCommand.CreateFromTask(async () => { await SaveAsync(); });
        SaveAsCommand = ReactiveCommand.CreateFromTask(async () => { await SaveAsAsync(); });
        CloseTabCommand = ReactiveCommand.CreateFromTask<FlowDocumentViewModel>(CloseTabAsync);
        OpenSettingsCommand = ReactiveCommand.CreateFromTask(async () =>
            await ShowSettings.Handle(settingsFactory()));
        OpenProjectConfigCommand = ReactiveCommand.CreateFromTask(async () =>
            await ShowProjectConfig.Handle(projectConfigFactory(Editor)));
        OpenProjectCommand = ReactiveCommand.CreateFromTask(OpenProjectAsync,
            Observable.Return(projectExplorer is not null));
        NewProjectCommand = ReactiveCommand.CreateFromTask(CreateProjectAsync,
            Observable.Return(projectExplorer is not null && projectScaffold is not null));
        // The subscription is kept so Dispose can detach from the explorer, which may outlive this
        // shell.
        _projectExplorerSubscription = projectExplorer?.OpenRequested.Subscribe(HandleProjectArtifact);
        ApplyUpdateCommand = ReactiveCommand.Create(updates.ApplyAndRestart,
            this.WhenAnyValue(x => x.UpdateAvailable));

        ShowCodeCommand = ReactiveCommand.CreateFromTask(ShowCodeAsync);
        ShowCanvasCommand = ReactiveCommand.Create(ShowCanvas);
        RevertCodeCommand = ReactiveCommand.Create(RevertCode);

        // Check for an update in the background. Fire-and-forget — a check
        // that fails leaves this install untouched.
        _ = Task.Run(async () =>
        {
            await updates.CheckAndPrepareAsync();
            // The check runs on a thread-pool thread; UpdateAvailable feeds ApplyUpdateCommand's
            // can-execute and bindings, so it is set on the UI scheduler.
            RxSchedulers.MainThreadScheduler.Schedule(() => UpdateAvailable = updates.UpdateReady);
        });

        // Re-subscribe whenever the active document swaps. Keeps XAML
        // bindings on `Editor` / `IsDirty` / `CurrentPath` / `Title` live
        // for the *currently selected* tab.
        this.WhenAnyValue(x => x.ActiveDocument)
            .Subscribe(OnActiveDocumentChanged);

        // A blank tab exists from construction on, which the Editor proxy's null-forgiving access
        // depends on.
        NewDocument();
    }

    /// <summary>
    /// A project artifact was activated in the explorer. A flow opens (as a
    /// tab, or focused if already open); anything else is a shipped document,
    /// which is runtime-managed — so it gets a pointer to the runtime rather
    /// than a failed attempt to read binary as text.
    /// </summary>
    private void HandleProjectArtifact(ProjectArtifact artifact)
    {
        if (artifact.KindId == "flow")
        {
            // Fire-and-forget: OpenByPathAsync reports load failures through ShowError itself.
            _ = OpenByPathAsync(artifact.Path);
            return;
        }

        if (artifact.Capability == ProjectArtifactCapability.RuntimeRequired)
        {
            // The interaction's task is discarded, so an unhandled or failing interaction raises
            // nothing from this event callback.
            _ = ShowError.Handle(
                $"{artifact.Name} is a deployment document. Install Evrizo Runtime to open and manage it.");
        }
    }

    private readonly ProjectScaffold? _projectScaffold;

    private async Task CreateProjectAsync()
    {
        if (ProjectExplorer is null || _projectScaffold is null) return;

        var request = await ShowNewProject.Handle(Unit.Default);
        if (request is null) return;

        var result = await _projectScaffold.ScaffoldAsync(
            request.ParentDirectory, request.Name, request.Description, request.Template, request.SafetyConfirmed);
        if (!string.IsNullOrWhiteSpace(result.Error))
        {
            await ShowError.Handle(result.Error);
            return;
        }

        // Open the new project.
        await ProjectExplorer.OpenAsync(result.ProjectFolder!);
    }

    private async Task OpenProjectAsync()
    {
        if (ProjectExplorer is null) return;

        var folder = await OpenProjectFolder.Handle(Unit.Default);
        if (folder is null) return;

        try
        {
            await ProjectExplorer.OpenAsync(folder);
        }
        catch (Exception ex)
        {
            await ShowError.Handle(ex.Message);
        }
    }

    /// <summary>Project explorer panel, if one was provided.</summary>
    public ProjectExplorerViewModel? ProjectExplorer { get; }

    private FlowDocumentViewModel? _activeDocument;
    public FlowDocumentViewModel? ActiveDocument
    {
        get => _activeDocument;
        // The tab strip clears its selection on a Ctrl+click; a tab stays active while any is open.
        set { if (value is not null || Documents.Count == 0) this.RaiseAndSetIfChanged(ref _activeDocument, value); }
    }

    // Convenience proxies for existing XAML bindings — always reflect
    // the active tab. They call RaisePropertyChanged on the shell root
    // because XAML observes against the shell's INotifyPropertyChanged,
    // not the document's.
    public GraphEditorViewModel Editor => ActiveDocument!.Editor;
    public bool IsDirty => ActiveDocument?.IsDirty ?? false;
    public string? CurrentPath => ActiveDocument?.CurrentPath;
    public string Title => ActiveDocument?.Title ?? "Evrizo";

    public string? Name
    {
        get => ActiveDocument?.Name;
        set { if (ActiveDocument is { } doc) doc.Name = value; }
    }

    public string? Description
    {
        get => ActiveDocument?.Description;
        set { if (ActiveDocument is { } doc) doc.Description = value; }
    }

    /// <summary>All open flow documents, in tab order.</summary>
    public ObservableCollection<FlowDocumentViewModel> Documents { get; } = new();

    private void OnActiveDocumentChanged(FlowDocumentViewModel? doc)
    {
        if (doc is null)
        {
            // With no active document, only the old subscriptions are dropped; no proxy change is
            // raised.
            _activeProxy.Disposable = null;
            return;
        }

        // The Editor swapped under the XAML — DataTemplate needs to
        // re-resolve, which it does when we raise PropertyChanged on
        // the proxy property.
        this.RaisePropertyChanged(nameof(Editor));
        this.RaisePropertyChanged(nameof(IsDirty));
        this.RaisePropertyChanged(nameof(CurrentPath));
        this.RaisePropertyChanged(nameof(Name));
        this.RaisePropertyChanged(nameof(Description));
        this.RaisePropertyChanged(nameof(Title));

        // Skip(1) drops WhenAnyValue's initial value; the shell already raised every proxy once
        // above, so only later changes need forwarding.
        var d1 = doc.WhenAnyValue(d => d.IsDirty).Skip(1)
            .Subscribe(_ => this.RaisePropertyChanged(nameof(IsDirty)));
        var d2 = doc.WhenAnyValue(d => d.CurrentPath).Skip(1)
            .Subscribe(_ => this.RaisePropertyChanged(nameof(CurrentPath)));
        var d3 = doc.WhenAnyValue(d => d.Name).Skip(1)
            .Subscribe(_ => this.RaisePropertyChanged(nameof(Name)));
        var d4 = doc.WhenAnyValue(d => d.Description).Skip(1)
            .Subscribe(_ => this.RaisePropertyChanged(nameof(Description)));
        var d5 = doc.WhenAnyValue(d => d.Title).Skip(1)
            .Subscribe(_ => this.RaisePropertyChanged(nameof(Title)));
        var d6 = doc.WhenAnyValue(d => d.Editor).Skip(1)
            .Subscribe(_ => this.RaisePropertyChanged(nameof(Editor)));

        // When a flow node's Configure fires while this document is active,
        // the new inner flow is opened in its own tab.
        var d7 = Observable.Switch(doc.WhenAnyValue(d => d.Editor)
                .Select(e => e.OpenInnerFlowRequested))
            .Subscribe(nodeId => _ = HandleOpenInnerFlowAsync(doc, nodeId));

        // Assigning to the SerialDisposable disposes the previous tab's subscriptions, so only the
        // active document ever drives the shell's proxies.
        _activeProxy.Disposable = new CompositeDisposable(d1, d2, d3, d4, d5, d6, d7);
    }

    /// <summary>Opens a fresh untitled flow as a tab (the default at launch).</summary>
    private void NewDocument() => AddDocument(NewDocumentVm());

    /// <summary>
    /// Lets the user pick a flow and opens it — focusing its tab if it's
    /// already open.
    /// </summary>
    public async Task OpenAsync()
    {
        var path = await OpenFlow.Handle(Unit.Default);
        if (path is null) return;
        await OpenByPathAsync(path);
    }

    /// <summary>
    /// Opens a flow by absolute path. If a tab for this path is already open,
    /// the shell focuses that tab instead of opening a duplicate. Used by
    /// the shell-level Open click and by the editor's "open sub-flow"
    /// command when crossing between two .flow files in tabs.
    /// </summary>
    public async Task OpenByPathAsync(string path)
    {
        // Duplicate detection compares normalized full paths, so relative spellings and, on
        // Windows and macOS, differing case map to the same tab.
        var key = NormalizePath(path);
        var existing = Documents.FirstOrDefault(d =>
            d.CurrentPath is { } p && NormalizePath(p) == key);
        if (existing is not null)
        {
            ActiveDocument = existing;
            return;
        }

        FlowDocument loaded;
        try { loaded = await _files.LoadAsync(path, _definitions); }
        catch (Exception ex)
        {
            await ShowError.Handle($"Couldn't open {path}: {ex.Message}");
            return;
        }

        // Collapse the scattered on-disk flows into one in-memory flow so the
        // canvas shows the whole group. A single flow (no children) passes
        // through as itself.
        var (graph, variables) = loaded.Graph.FlattenWithVariables(
            new FlowDocument(loaded.Metadata, loaded.Graph, loaded.Variables),
            path);
        loaded = new FlowDocument(loaded.Metadata, graph, variables, loaded.Format);

        AddDocument(CreateDocument(loaded.Graph, loaded.Variables, loaded.Metadata, path, loaded.Format));
    }

    /// <summary>
    /// An inner-flow node was configured. When it points nowhere yet, a blank
    /// flow is created beside the caller and the node is pointed at it; then
    /// the target opens as a tab. A relative path resolves against the
    /// caller's folder.
    /// </summary>
    public async Task HandleOpenInnerFlowAsync(FlowDocumentViewModel doc, string nodeId)
    {
        try
        {
            if (!doc.Editor.TryGetFlowParameter(nodeId, out var configured)) return;

            // Null for an unsaved document, which has no folder to create or resolve inner flows
            // against.
            var dir = doc.CurrentPath is { } path ? Path.GetDirectoryName(Path.GetFullPath(path)) : null;

            string target;
            if (string.IsNullOrWhiteSpace(configured))
            {
                if (dir is null)
                {
                    await ShowError.Handle("Save this flow first so its inner flow can be created beside it.");
                    return;
                }
                if (!TryResolveBeside(dir, nodeId, out var beside))
                {
                    await ShowError.Handle("Can't create an inner flow for this node — its id is not a valid file name.");
                    return;
                }
                target = beside;
                // An existing file at the target is reused, never overwritten; a failed blank
                // write has already been reported, so this returns silently.
                if (!_files.Exists(target) && !await WriteBlankFlowAsync(target)) return;
                // The stored parameter is relative to the caller's folder, so the pair can move
                // together. This runs only after the file exists.
                doc.Editor.SetNodeParameter(nodeId, "flow", Path.GetRelativePath(dir, target));
            }
            else if (Path.IsPathFullyQualified(configured))
            {
                target = configured;
            }
            else
            {
                if (dir is null)
                {
                    await ShowError.Handle("Save this flow first to resolve its relative inner-flow path.");
                    return;
                }
                // A relative parameter resolves against the caller's folder, not the process's
                // current directory.
                target = Path.GetFullPath(configured, dir);
            }

            await OpenByPathAsync(target);
        }
        catch (Exception ex)
        {
            await ShowError.Handle(ex.Message);
        }
    }

    /// <summary>
    /// Writes a brand-new, blank flow to the path. A failed write is
    /// reported and returns false.
    /// </summary>
    private async Task<bool> WriteBlankFlowAsync(string path)
    {
        var doc = new FlowDocument(new FlowMetadata(
            "f_" + Ulid.NewId(), null, "", _clock.GetUtcNow(), _clock.GetUtcNow()),
            new GraphModel(_definitions), EmptyVariables, FlowFormat.Yaml);
        try
        {
            await _files.SaveAsync(path, doc);
        }
        catch (Exception ex)
        {
            await ShowError.Handle(ex.Message);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Shows the active flow as source in its own mode, instead of the canvas.
    /// </summary>
    private async Task ShowCodeAsync()
    {
        var doc = ActiveDocument;
        if (doc is null || doc.IsCodeMode) return;

        if (!TryProject(doc, out var text, out var error))
        {
            await ShowError.Handle($"Can't show this flow's source: {error}");
            return;
        }

        doc.EnterCodeMode(text!);
    }

    /// <summary>
    /// Back to the canvas. Applies the draft first — applying is the natural
    /// way to leave, and doing it here keeps the button's label ("Show
    /// Canvas") and its behaviour agreeing that leaving takes effect.
    /// </summary>
    private void ShowCanvas()
    {
        var doc = ActiveDocument;
        if (doc is null || !doc.IsCodeMode) return;
        if (TryApplyCode(doc)) doc.LeaveCodeMode();
    }

    /// <summary>Drops the draft, reloading the source from the canvas.</summary>
    private void RevertCode()
    {
        var doc = ActiveDocument;
        if (doc is null || !doc.IsCodeMode) return;

        // Reload from the canvas — the draft's whole point was to start there.
        if (TryProject(doc, out var text, out var error))
            doc.ReloadCode(text!);
        else
            doc.Code.SetError(error);
    }

    /// <summary>
    /// Projects a document to text in its own format, from its current
    /// metadata, graph and variables.
    /// </summary>
    private bool TryProject(FlowDocumentViewModel doc, out string? text, out string? error) =>
        _source.TryProject(
            new FlowMetadata(doc.FlowId, doc.Name, doc.Description, doc.CreatedAt, doc.ModifiedAt),
            doc.Editor.Graph, doc.Editor.Variables, doc.Format, out text, out error);

    /// <summary>
    /// Parses the draft and folds it into the document, as a whole new
    /// editor — applying is all-or-nothing.
    ///
    /// Returns false with <c>Code.Error</c> set if the draft won't parse (or
    /// a run's still going); the document is left exactly as it was.
    /// </summary>
    public bool TryApplyCode(FlowDocumentViewModel doc)
    {
        // Nothing to apply counts as success, so callers can treat true as "the canvas holds the
        // latest source".
        if (!doc.IsCodeMode || !doc.Code.IsModified) return true;
        if (doc.Editor.IsBusy)
        {
            doc.Code.SetError("Stop the run before applying source edits.");
            return false;
        }

        FlowDocument parsed;
        bool flowNodes;
        string? parseError;
        if (!_source.TryParse(doc.Code.Text!, doc.Format, out parsed, out _, out parseError))
        {
            doc.Code.SetError(parseError);
            return false;
        }
        flowNodes = parsed.Graph.HasFlowNodes;

        // A graph mentioning any flow node can hold inner flows. Prove the
        // whole graph-and-inner bundle can save before swapping the model.
        string? loadedProjection = null;
        string? preserveError;
        // Only drafts with flow nodes get the extra projection; its text then replaces the draft,
        // so the code view shows what a save will write.
        if (flowNodes &&
            !_source.TryProject(parsed.Metadata, parsed.Graph, parsed.Variables,
                doc.Format, out loadedProjection, out preserveError))
        {
            doc.Code.SetError(preserveError);
            return false;
        }

        Owned<GraphEditorViewModel> newEditor;
        try
        {
            // All construction and hydration happen before ReplaceEditor, so a throw here leaves
            // the document's current editor and metadata untouched.
            newEditor = _editorFactory(parsed.Graph);
            newEditor.Value.Hydrate();
            newEditor.Value.HydrateVariables(parsed.Variables);
        }
        catch (Exception ex)
        {
            doc.Code.SetError(ex.Message);
            return false;
        }

        doc.ReplaceEditor(newEditor, parsed.Metadata);
        if (loadedProjection is not null)
            doc.ReloadCode(loadedProjection);
        else
            doc.Code.MarkApplied();
        return true;
    }

    /// <summary>
    /// Silently applies a pending draft, without asking, before the
    /// document is saved.
    /// </summary>
    private bool EnsureCodeApplied(FlowDocumentViewModel doc) =>
        !doc.IsCodeMode || !doc.Code.IsModified || TryApplyCode(doc);

    public Task<bool> SaveAsync()
    {
        return ActiveDocument is { } doc ? SaveAsync(doc) : Task.FromResult(true);
    }

    public Task<bool> SaveAsAsync()
    {
        // With no active document, Save As reports false, while SaveAsync reports true because
        // nothing was unsaved.
        return ActiveDocument is { } doc ? SaveAsAsync(doc) : Task.FromResult(false);
    }

    private async Task<bool> SaveAsync(FlowDocumentViewModel doc)
    {
        // A clean document is not rewritten, even when it has no path yet.
        if (!doc.IsDirty) return true;
        // A document that has never been saved goes through Save As, which prompts for a
        // destination.
        if (doc.CurrentPath is null) return await SaveAsAsync(doc);
        return await WriteAsync(doc, doc.CurrentPath);
    }

    /// <summary>
    /// Save As prompts for a destination, refusing one that's already open
    /// in another tab.
    /// </summary>
    private async Task<bool> SaveAsAsync(FlowDocumentViewModel doc)
    {
        // The draft is applied before prompting, so a draft that won't parse never opens a file
        // dialog. WriteAsync checks again, but then there is nothing left to apply.
        if (!EnsureCodeApplied(doc)) return false;

        var defaultName = $"{(string.IsNullOrWhiteSpace(doc.Name) ? "untitled" : doc.Name)}.knodrflow";
        var savePath = await SaveFlowAs.Handle(defaultName);
        if (savePath is null) return false;

        // Refuse a destination that's already an open document.
        var destKey = NormalizePath(savePath);
        // The document itself is excluded, so Save As onto its own path is allowed.
        var clash = Documents.Any(d => d != doc &&
            d.CurrentPath is { } p && NormalizePath(p) == destKey);
        if (clash)
        {
            await ShowError.Handle("That flow is already open in another tab.");
            return false;
        }

        return await WriteAsync(doc, savePath);
    }

    /// <summary>
    /// Closes a tab. A dirty document prompts Save / Discard / Cancel; a
    /// Cancel, or a failed save, aborts the close. If this is the only tab,
    /// a fresh untitled tab takes its place so the editor never goes empty.
    /// </summary>
    public async Task CloseTabAsync(FlowDocumentViewModel doc)
    {
        if (doc.IsDirty)
        {
            // Making this tab active first means the proxy properties and the prompt refer to the
            // document being closed, not whichever tab was selected.
            ActiveDocument = doc;                         // ensure prompt targets this tab
            var choice = await ConfirmUnsaved.Handle(Unit.Default);
            if (choice == SaveDiscardCancel.Cancel) return;
            if (choice == SaveDiscardCancel.Save && !await SaveAsync(doc)) return;
        }

        var index = Documents.IndexOf(doc);
        // Adding the replacement before removing keeps Documents non-empty, so ActiveDocument
        // always points at an open tab; AddDocument also makes the new tab active before the old
        // one goes.
        if (Documents.Count == 1) AddDocument(NewDocumentVm());   // keep ≥ 1 open
        else if (ActiveDocument == doc)
            ActiveDocument = index + 1 < Documents.Count ? Documents[index + 1] : Documents[index - 1];

        // Removal and disposal come after the new active tab is chosen, so the proxy subscriptions
        // move off this document before its editor is disposed.
        Documents.Remove(doc);
        doc.Dispose();
    }

    /// <summary>
    /// Asks about every unsaved document before the app closes. False if the
    /// user cancels or a save fails.
    /// </summary>
    public async Task<bool> TryCloseAsync()
    {
        // ToList snapshots the dirty set, because setting ActiveDocument and saving change
        // document state while the loop runs.
        foreach (var doc in Documents.Where(d => d.IsDirty).ToList())
        {
            ActiveDocument = doc;
            var choice = await ConfirmUnsaved.Handle(Unit.Default);
            if (choice == SaveDiscardCancel.Cancel) return false;
            if (choice == SaveDiscardCancel.Save && !await SaveAsync(doc)) return false;
        }

        return true;
    }

    private FlowDocumentViewModel NewDocumentVm()
    {
        var now = _clock.GetUtcNow();
        var meta = new FlowMetadata("f_" + Ulid.NewId(), null, "", now, now);
        return CreateDocument(new GraphModel(_definitions), EmptyVariables, meta, null);
    }

    /// <summary>
    /// Builds a tab from loaded data. Each tab gets its *own* editor from the
    /// factory — never the container-wide instance — so two open flows can't
    /// share state. The editor is hydrated before the tab is built.
    /// </summary>
    private FlowDocumentViewModel CreateDocument(GraphModel graph,
        IReadOnlyDictionary<string, string> variables, FlowMetadata meta, string? path,
        FlowFormat format = FlowFormat.Yaml)
    {
        // Each call produces an Owned instance, which the tab holds, so disposing the tab releases
        // its own editor scope.
        var editor = _editorFactory(graph);
        editor.Value.Hydrate();
        editor.Value.HydrateVariables(variables);
        return new FlowDocumentViewModel(editor, meta, path, format);
    }

    private void AddDocument(FlowDocumentViewModel doc)
    {
        // Adding a tab always makes it active, which re-targets the shell proxies to it.
        Documents.Add(doc);
        ActiveDocument = doc;
    }

    /// <summary>
    /// The inner-flow file for a node, beside its caller: <c>&lt;dir&gt;/&lt;nodeId&gt;.knodrflow</c>.
    /// False when the node id cannot be a file name.
    /// </summary>
    private static bool TryResolveBeside(string dir, string nodeId, out string path)
    {
        path = "";
        if (string.IsNullOrWhiteSpace(nodeId) || nodeId is "." or ".."
            || nodeId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || nodeId.Contains('/') || nodeId.Contains('\\'))
            return false;
        path = Path.Combine(dir, nodeId + ".knodrflow");
        return true;
    }

    private static string NormalizePath(string path)
    {
        var full = Path.GetFullPath(path);
        // Upper-casing treats paths as case-insensitive on Windows and macOS only; elsewhere
        // "A.flow" and "a.flow" stay distinct tabs.
        return OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? full.ToUpperInvariant() : full;
    }

    /// <summary>
    /// Shared Save tail: apply an open code draft, collapse a held inner-flow
    /// group back into its stored shape, then write the file and stamp the
    /// document. A failed write is reported and returns false.
    /// </summary>
    private async Task<bool> WriteAsync(FlowDocumentViewModel doc, string path)
    {
        if (!EnsureCodeApplied(doc)) return false;

        // Only graphs with flow nodes hold an inner-flow group that must be collapsed before
        // writing; the flattened graph replaces the editor's contents in place.
        if (doc.Editor.Graph.HasFlowNodes)
        {
            var (graph, variables) = doc.Editor.Graph
                .FlattenWithVariables(doc.Snapshot(), path);
            // Install the flattened shape so the saved snapshot reflects it.
            doc.Editor.LoadFromDocument(graph, variables);
        }

        var now = _clock.GetUtcNow();
        // ModifiedAt is stamped only on the written snapshot; the document takes the same time
        // through MarkSaved, and only after the write succeeds.
        var snapshot = doc.Snapshot() with { Metadata = doc.Metadata with { ModifiedAt = now } };
        try
        {
            await _files.SaveAsync(path, snapshot);
        }
        catch (Exception ex)
        {
            await ShowError.Handle($"Save failed: {ex.Message}");
            return false;
        }
        // On failure MarkSaved is skipped, so the document keeps its old path and dirty state.
        doc.MarkSaved(path, now);
        return true;
    }

    public void Dispose()
    {
        _projectExplorerSubscription?.Dispose();
        _activeProxy.Dispose();
        // Documents are disposed after the proxy subscriptions are released, so no forwarding
        // fires into a disposed document.
        foreach (var doc in Documents) doc.Dispose();
    }
}
