using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using Autofac.Features.OwnedInstances;
using Evrizo.Core.Serialization;
using ReactiveUI;

namespace Evrizo.App.ViewModels;

/// <summary>One open graph document (a tab). Owns its own GraphEditorViewModel (and runtime) subscope.</summary>
public sealed class FlowDocumentViewModel : ReactiveObject, IDisposable
{
    private readonly ObservableAsPropertyHelper<string> _tabHeader;
    private readonly ObservableAsPropertyHelper<string> _title;

    private Owned<GraphEditorViewModel> _editor;
    private bool _isCodeMode;
    /// <summary>
    /// Dirty state that does not come from the code buffer. It is snapshotted on entering code mode,
    /// set by canvas changes, and restored when the buffer is reloaded, so discarded buffer edits
    /// stop counting as changes.
    /// </summary>
    private bool _dirtyWithoutBuffer;

    // Name/Description are the header fields of the flow file, so file commands land here — not on the
    // editor, which keeps only graph state.
    private string _name;
    private string _description;
    private string _currentPath;
    private bool _isDirty;

    public FlowDocumentViewModel(Owned<GraphEditorViewModel> editor, FlowMetadata meta, string path, FlowFormat format = FlowFormat.Yaml)
    {
        _editor = editor;
        FlowId = meta.Id;
        Format = format;
        CreatedAt = meta.CreatedAt;
        ModifiedAt = meta.ModifiedAt;
        _name = meta.Name;
        _description = meta.Description;
        _currentPath = path;
        Code = new FlowCodeViewModel(format);
        // Only real buffer edits mark the document dirty. Load does not pulse Edited, so entering
        // code mode or reloading leaves IsDirty alone.
        _codeEdits = Code.Edited.Subscribe(_ => IsDirty = true);
        // Code must already exist. The IsBusy subscription emits the current value at once and
        // writes Code.IsReadOnly.
        SubscribeToEditor();
        _tabHeader = this.WhenAnyValue(
                x => x.Name,
                x => x.CurrentPath,
                x => x.IsDirty,
                BuildHeader)
            .ToProperty(this, x => x.TabHeader);

        // A separate property so the view can bind Window.Title.
        _title = this.WhenAnyValue(x => x.TabHeader)
            .Select(header => header + " — Evrizo")
            .ToProperty(this, x => x.Title);
    }

    public GraphEditorViewModel Editor => _editor.Value;

    /// <summary>The document's code-mode text buffer (created per document, owned for its lifetime).</summary>
    public FlowCodeViewModel Code { get; }

    /// <summary>Which of the document's two surfaces is showing: graph, or the text buffer.</summary>
    public bool IsCodeMode
    {
        get => _isCodeMode;
        private set => this.RaiseAndSetIfChanged(ref _isCodeMode, value);
    }

    public string FlowId
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    } = null!;

    /// <summary>The format this document edits and saves in (fixed for the document's lifetime).</summary>
    public FlowFormat Format { get; }

    public System.DateTimeOffset CreatedAt
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public System.DateTimeOffset ModifiedAt
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public string Name
    {
        get => _name;
        set
        {
            this.RaiseAndSetIfChanged(ref _name, value);
            // Any assignment marks the document dirty, even one that does not change the name.
            IsDirty = true;
        }
    }

    public string Description
    {
        get => _description;
        set
        {
            this.RaiseAndSetIfChanged(ref _description, value);
            IsDirty = true;
        }
    }

    public string CurrentPath
    {
        get => _currentPath;
        private set => this.RaiseAndSetIfChanged(ref _currentPath, value);
    }

    public bool IsDirty
    {
        get => _isDirty;
        private set => this.RaiseAndSetIfChanged(ref _isDirty, value);
    }

    public string TabHeader => _tabHeader.Value;

    public string Title => _title.Value;

    /// <summary>The flow's header as the document holds it now.</summary>
    public FlowMetadata Metadata => new(FlowId, Name, Description, CreatedAt, ModifiedAt);

    /// <summary>The flow as it would be written now: its header, the editor's graph and variables, in the document's format.</summary>
    public FlowDocument Snapshot() => new(Metadata, Editor.Graph, Editor.Variables) { Format = Format };

    public void MarkSaved(string path, DateTimeOffset modifiedAt)
    {
        CurrentPath = path;
        ModifiedAt = modifiedAt;
        IsDirty = false;
        _dirtyWithoutBuffer = false;
    }

    /// <summary>Switch to the text view: the buffer starts as the canonical projection of the current graph.</summary>
    public void EnterCodeMode(string projected)
    {
        _dirtyWithoutBuffer = IsDirty;
        Code.Load(projected);
        IsCodeMode = true;
    }

    public void LeaveCodeMode() => IsCodeMode = false;

    /// <summary>Replace the buffer with a fresh projection (file reloaded, graph rebuilt from disk).</summary>
    public void ReloadCode(string projected)
    {
        Code.Load(projected);
        IsDirty = _dirtyWithoutBuffer;
    }

    /// <summary>
    /// Swap in a freshly built editor (from the buffer, after text-mode apply), carrying the viewport across.
    /// </summary>
    public void ReplaceEditor(Owned<GraphEditorViewModel> next, FlowMetadata meta)
    {
        // Copy the viewport while Editor still returns the old editor.
        next.Value.ViewportLocation = Editor.ViewportLocation;
        next.Value.ViewportZoom = Editor.ViewportZoom;
        var prior = _editor;
        _editor = next;
        // SerialDisposable drops the subscriptions on the prior editor when the new ones are
        // assigned.
        SubscribeToEditor();
        FlowId = meta.Id;
        CreatedAt = meta.CreatedAt;
        ModifiedAt = meta.ModifiedAt;
        // Backing fields are set directly, so change notifications are raised by hand below.
        _name = meta.Name;
        _description = meta.Description;
        this.RaisePropertyChanged(nameof(Name));
        this.RaisePropertyChanged(nameof(Description));
        this.RaisePropertyChanged(nameof(Editor));
        // The graph now holds text that is not on disk. The non-buffer flag is also set, so a
        // later ReloadCode keeps the document dirty.
        IsDirty = true;
        _dirtyWithoutBuffer = true;
        // The old editor is disposed last, after its viewport has been read and its subscriptions
        // replaced.
        prior.Dispose();
    }

    private void SubscribeToEditor()
    {
        _editorSubscriptions.Disposable = new System.Reactive.Disposables.CompositeDisposable(
            Editor.Changed.Subscribe(_ => IsDirty = _dirtyWithoutBuffer = true),
            Editor.WhenAnyValue(e => e.IsBusy).Subscribe(busy => Code.IsReadOnly = busy));
    }

    private static string BuildHeader(string name, string? path, bool dirty)
    {
        // A name that is empty or only whitespace falls back to the file name. For example, a
        // blank name with path "/f/a.yaml" and dirty set gives "a.yaml*". With no path the header
        // is "Untitled".
        var baseName = !string.IsNullOrWhiteSpace(name)
            ? name
            : path is not null ? System.IO.Path.GetFileName(path) : "Untitled";
        return baseName + (dirty ? "*" : "");
    }

    private readonly System.Reactive.Disposables.SerialDisposable _editorSubscriptions = new();
    private readonly IDisposable _codeEdits;

    public void Dispose()
    {
        // Subscriptions go first, so no editor or buffer callback writes into objects already
        // disposed. _codeEdits is disposed before the Code it listens to.
        _editorSubscriptions.Dispose();
        _codeEdits.Dispose();
        Code.Dispose();
        _tabHeader.Dispose();
        _title.Dispose();
        _editor.Dispose();
    }
}
