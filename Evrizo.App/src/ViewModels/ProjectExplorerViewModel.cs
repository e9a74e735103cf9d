/*
 * Scans a project folder through the scanner, then rebuilds two bound views on the main-thread
 * scheduler: flat Sections and a one-root Tree that reuses the same section objects. The flow
 * section's items come from the composed flow tree and nest recursively. Other sections stay flat.
 * Selecting an artifact item or running its open command pushes that artifact into OpenRequested.
 * Each rebuild disposes the previous items' commands before clearing both collections.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Evrizo.Core.Project;
using ReactiveUI;

namespace Evrizo.App.ViewModels;

/// <summary>
/// Wraps one artifact for display. Only flow items built from the composed tree carry children.
/// </summary>
public sealed class ProjectArtifactItemViewModel
{
    public ProjectArtifactItemViewModel(ProjectArtifact artifact, Action<ProjectArtifact> open, IReadOnlyList<ProjectArtifactItemViewModel>? children = null, bool cycleCut = false, bool missing = false)
    {
        Artifact = artifact; Children = children ?? Array.Empty<ProjectArtifactItemViewModel>(); CycleCut = cycleCut; Missing = missing;
        // The command invokes the supplied callback with the artifact captured here.
        OpenCommand = ReactiveCommand.Create(() => open(artifact));
    }
    public ProjectArtifact Artifact { get; }
    public IReadOnlyList<ProjectArtifactItemViewModel> Children { get; }
    public bool CycleCut { get; }
    public bool Missing { get; }
    public string Name => Artifact.Name;
    /// <summary>
    /// Precedence is missing, then cycle, then error, then runtime required. A missing artifact
    /// that also has an error shows "missing".
    /// </summary>
    public string? Badge => Missing ? "missing" : CycleCut ? "cycle" : Artifact.Error is not null ? "error" : Artifact.Capability == ProjectArtifactCapability.RuntimeRequired ? "runtime required" : null;
    /// <summary>
    /// Falls back from error to summary to path.
    /// </summary>
    public string ToolTip => Artifact.Error ?? Artifact.Summary ?? Artifact.Path;
    public ReactiveCommand<Unit, Unit> OpenCommand { get; }
}

public sealed record ProjectSectionViewModel(string KindId, string DisplayName, IReadOnlyList<ProjectArtifactItemViewModel> Artifacts)
{
    /// <summary>
    /// Exposes Artifacts under the same Children name that items and the root use.
    /// </summary>
    public IReadOnlyList<ProjectArtifactItemViewModel> Children => Artifacts;
}
public sealed record ProjectRootViewModel(string Name, IReadOnlyList<ProjectSectionViewModel> Children);

public sealed class ProjectExplorerViewModel : ReactiveObject, IDisposable
{
    private ProjectScanner _scanner;
    /// <summary>
    /// Fed both by SelectedItem and by every item's OpenCommand.
    /// </summary>
    private readonly System.Reactive.Subjects.Subject<ProjectArtifact> _openRequested = new();
    public ProjectExplorerViewModel(ProjectScanner scanner) => _scanner = scanner;

    public ObservableCollection<ProjectSectionViewModel> Sections { get; } = new();
    /// <summary>
    /// Grouped-tree view of the project. Regenerated together with Sections
    /// in the same Apply() call.
    /// </summary>
    public ObservableCollection<ProjectRootViewModel> Tree { get; } = new();
    public IObservable<ProjectArtifact> OpenRequested => _openRequested;
    private object? _selectedItem;
    /// <summary>
    /// Reassigning the same reference returns early, so it does not republish. Only artifact items
    /// publish; selecting a section, the root or null does not.
    /// </summary>
    public object? SelectedItem { get => _selectedItem; set { if (_selectedItem == value) return; _ = this.RaiseAndSetIfChanged(ref _selectedItem, value); if (value is ProjectArtifactItemViewModel item) _openRequested.OnNext(item.Artifact); } }
    private string? _root; public string? Root { get => _root; private set => this.RaiseAndSetIfChanged(ref _root, value); }
    private string _projectName = "No project open"; public string ProjectName { get => _projectName; private set => this.RaiseAndSetIfChanged(ref _projectName, value); }
    /// <summary>
    /// Has no backing field of its own, so Apply raises its change notification by hand.
    /// </summary>
    public bool IsOpen => Root != null;
    private bool _referenceDiscoveryComplete = true; public bool ReferenceDiscoveryComplete { get => _referenceDiscoveryComplete; private set => this.RaiseAndSetIfChanged(ref _referenceDiscoveryComplete, value); }
    /// <summary>
    /// The scan continues off the UI context, so applying must be marshalled back.
    /// </summary>
    public async Task OpenAsync(string root, CancellationToken ct = default) { var s = await _scanner.ScanAsync(root, ct).ConfigureAwait(false); await ApplyOnMainThreadAsync(s).ConfigureAwait(false); }
    /// <summary>
    /// Does nothing until a project has been opened; otherwise it rescans the current Root.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct = default) { if (Root is null) return; var s = await _scanner.ScanAsync(Root, ct).ConfigureAwait(false); await ApplyOnMainThreadAsync(s).ConfigureAwait(false); }

    private Task ApplyOnMainThreadAsync(ProjectSnapshot snapshot)
    {
        // Asynchronous continuations keep the awaiting caller from resuming inline inside the
        // scheduled action.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        RxSchedulers.MainThreadScheduler.Schedule(() =>
        {
            // Any exception from Apply surfaces to the awaiting caller through the task.
            try { Apply(snapshot); tcs.SetResult(); }
            catch (Exception ex) { tcs.SetException(ex); }
        });
        return tcs.Task;
    }

    private void Apply(ProjectSnapshot snapshot)
    {
        Root = snapshot.Root;
        ProjectName = snapshot.Manifest?.Name ?? Path.GetFileName(snapshot.Root);
        ReferenceDiscoveryComplete = snapshot.ReferenceDiscoveryComplete;
        this.RaisePropertyChanged(nameof(IsOpen));
        // Null is not an artifact item, so clearing the selection publishes nothing.
        SelectedItem = null;
        // Explicitly release every open command from the previous snapshot
        // before tearing the collections down — Sections and Tree hold
        // references to the same ViewModel instances, so clearing both
        // requires disposing each item exactly once.
        DisposeItems();
        Tree.Clear();
        Sections.Clear();
        var tree = ProjectComposition.Build(snapshot);
        foreach (var section in snapshot.Sections)
        {
            // The "flow" section ignores its own artifact list and uses the root flows of the
            // composed tree. Other kinds get flat, childless items.
            var children = section.KindId == "flow"
                ? tree.Flows.Select(ToItem).ToList()
                : section.Artifacts.Select(artifact => new ProjectArtifactItemViewModel(artifact, requested => _openRequested.OnNext(requested))).ToList();
            Sections.Add(new ProjectSectionViewModel(section.KindId, section.DisplayName, children));
        }
        // The root receives a copy of the section list, holding the same section instances as
        // Sections.
        Tree.Add(new ProjectRootViewModel(ProjectName, Sections.ToList()));
    }

    /// <summary>
    /// Recursively converts each node, keeping its cycle-cut and missing flags.
    /// </summary>
    private ProjectArtifactItemViewModel ToItem(FlowTreeNode node)
        => new(node.Artifact, requested => _openRequested.OnNext(requested), node.Children.Select(ToItem).ToList(), node.CycleCut, node.Missing);

    public void Dispose() { DisposeItems(); _openRequested.Dispose(); }

    private void DisposeItems()
    {
        // Walks only Sections, because Tree holds the same items.
        foreach (var item in Sections.SelectMany(section => Flatten(section.Artifacts)))
            item.OpenCommand.Dispose();
    }
    /// <summary>
    /// Yields each item before its descendants, depth first.
    /// </summary>
    private static IEnumerable<ProjectArtifactItemViewModel> Flatten(IEnumerable<ProjectArtifactItemViewModel> items) => items.SelectMany(item => new[] { item }.Concat(Flatten(item.Children)));
}
