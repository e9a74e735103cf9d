/*
 * View model for one node on the flow diagram, built from a graph NodeModel and its descriptor.
 * Id, type, title and category are fixed at construction. Location, selection and breakpoint can
 * be set directly. Status, error and elapsed time change only through ApplyStatus, which raises
 * change events for every display property derived from them. SyncPorts rebuilds the input and
 * output connector lists from the model and reuses connectors whose name and kind are unchanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Graph;
using Evrizo.Shared.Ade;
using ReactiveUI;

namespace Evrizo.Ade.Flows;

/// Diagram node; ports come from the engine descriptors.
public sealed class FlowNodeViewModel : ReactiveObject
{
    /// <summary>
    /// The brushes are static, so every node shares the same instances. StatusBrush picks one of
    /// them by status string.
    /// </summary>
    private static readonly IBrush IdleBrush = new SolidColorBrush(Color.Parse("#242B3A"));
    private static readonly IBrush RunningBrush = new SolidColorBrush(Color.Parse("#FFB300"));
    private static readonly IBrush PausedBrush = new SolidColorBrush(Color.Parse("#2196F3"));
    private static readonly IBrush CompletedBrush = new SolidColorBrush(Color.Parse("#2DD4BF"));
    private static readonly IBrush FailedBrush = new SolidColorBrush(Color.Parse("#FF777D"));
    private static readonly IBrush SkippedBrush = new SolidColorBrush(Color.Parse("#64748B"));

    private Point location;
    private bool isSelected;
    private bool hasBreakpoint;
    /// <summary>
    /// Status is a plain string. Any value StatusBrush does not recognise, "idle" included, is
    /// drawn with the idle brush and a one-pixel border.
    /// </summary>
    private string status = "idle";
    private string? error;
    private string? elapsedText;

    public FlowNodeViewModel(NodeModel model, NodeDescriptor descriptor, Action<FlowNodeViewModel> toggleBreakpoint)
    {
        Id = model.Id;
        TypeId = model.TypeId;
        Title = descriptor.DisplayName;
        Category = descriptor.Category;
        Description = descriptor.Description;
        location = new Point(model.X, model.Y);
        // The command only hands this node to the supplied callback. The HasBreakpoint flag itself
        // is set from outside, through its setter or ApplyStatus.
        ToggleBreakpointCommand = ReactiveCommand.Create(() => toggleBreakpoint(this));
        SyncPorts(model);
    }

    public string Id { get; }
    public string TypeId { get; }
    public string Title { get; }
    public string Category { get; }
    public string? Description { get; }
    public ObservableCollection<FlowConnectorViewModel> Input { get; } = new();
    public ObservableCollection<FlowConnectorViewModel> Output { get; } = new();
    public ReactiveCommand<Unit, Unit> ToggleBreakpointCommand { get; }

    public Point Location
    {
        get => location;
        set => this.RaiseAndSetIfChanged(ref location, value);
    }

    public bool IsSelected
    {
        get => isSelected;
        set => this.RaiseAndSetIfChanged(ref isSelected, value);
    }

    public bool HasBreakpoint
    {
        get => hasBreakpoint;
        set => this.RaiseAndSetIfChanged(ref hasBreakpoint, value);
    }

    public string Status
    {
        get => status;
        private set => this.RaiseAndSetIfChanged(ref status, value);
    }

    public string? Error
    {
        get => error;
        private set => this.RaiseAndSetIfChanged(ref error, value);
    }

    public string? ElapsedText
    {
        get => elapsedText;
        private set => this.RaiseAndSetIfChanged(ref elapsedText, value);
    }

    public bool IsRunning => Status == "running";
    public bool IsPaused => Status == "paused";
    public bool HasElapsed => !string.IsNullOrEmpty(ElapsedText);
    /// <summary>
    /// Skipped nodes are drawn at 45% opacity; every other status is fully opaque.
    /// </summary>
    public double NodeOpacity => Status == "skipped" ? 0.45 : 1.0;

    public Thickness StatusBorderThickness
        => Status == "idle" ? new Thickness(1) : new Thickness(2);

    public IBrush StatusBrush => Status switch
    {
        "running" => RunningBrush,
        "paused" => PausedBrush,
        "completed" => CompletedBrush,
        "failed" => FailedBrush,
        "skipped" => SkippedBrush,
        _ => IdleBrush,
    };

    public string StatusTip
        => Error is { Length: > 0 } err
            ? $"{Title} ({Id}): {err}"
            : $"{Title} ({TypeId}) · {Id}" + (HasElapsed ? $" · {ElapsedText}" : "");

    /// Preserves connector identity.
    public void SyncPorts(NodeModel model)
    {
        SyncList(Input, model.Inputs, isInput: true);
        SyncList(Output, model.Outputs, isInput: false);
    }

    private void SyncList(ObservableCollection<FlowConnectorViewModel> target, IReadOnlyList<PortDescriptor> ports, bool isInput)
    {
        // Existing connectors are looked up by exact port name so they can be matched against the
        // model's current ports.
        var existing = target.ToDictionary(c => c.PortName, StringComparer.Ordinal);
        // A connector is reused only if its name and kind both still match. A kind change produces
        // a new connector object.
        var next = ports.Select(p =>
            existing.TryGetValue(p.Name, out var conn) && conn.Kind == p.Kind
                ? conn
                : new FlowConnectorViewModel(this, p.Name, p.Kind, isInput)).ToList();
        CollectionItems.Update(target, next);
    }

    public void ApplyStatus(FlowNodeSnapshot? snapshot, bool paused, bool breakpoint)
    {
        // The breakpoint flag is applied before the early return below, so it updates even when
        // the status is unchanged.
        HasBreakpoint = breakpoint;
        // The paused flag overrides the snapshot's status, and a null snapshot means idle.
        var next = paused ? "paused" : (snapshot?.Status ?? "idle");
        var nextError = snapshot?.Error;
        var nextElapsed = snapshot?.ElapsedMs is { } ms ? FormatMs(ms) : null;
        // When status, error and elapsed text all match, nothing is raised, which avoids a burst
        // of change events on repeated identical snapshots.
        if (Status == next && Error == nextError && ElapsedText == nextElapsed)
            return;
        Status = next;
        Error = nextError;
        ElapsedText = nextElapsed;
        this.RaisePropertyChanged(nameof(IsRunning));
        this.RaisePropertyChanged(nameof(IsPaused));
        this.RaisePropertyChanged(nameof(HasElapsed));
        this.RaisePropertyChanged(nameof(NodeOpacity));
        this.RaisePropertyChanged(nameof(StatusBorderThickness));
        this.RaisePropertyChanged(nameof(StatusBrush));
        this.RaisePropertyChanged(nameof(StatusTip));
    }

    /// <summary>
    /// Below one second the value shows in whole milliseconds, for example 850 gives "850ms".
    /// Otherwise it shows seconds to one decimal, for example 1500 gives "1.5s" and 1000 gives
    /// "1.0s".
    /// </summary>
    private static string FormatMs(long ms) => ms < 1000 ? $"{ms}ms" : $"{ms / 1000.0:0.0}s";
}
