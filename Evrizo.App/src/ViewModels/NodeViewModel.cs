using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Evrizo.Core;
using Evrizo.Core.Abstractions;
using ReactiveUI;

namespace Evrizo.App.ViewModels;

// the state a node on the canvas renders from.
public sealed class NodeViewModel : ReactiveObject
{
    private string _title;
    private Point _location;
    private bool _isSelected;

    /// <summary>
    /// Id is fixed for the node's lifetime. Every collection starts empty and is filled by the
    /// caller.
    /// </summary>
    public NodeViewModel(string id, string title, Point location)
    {
        Id = id;
        _title = title;
        _location = location;
        Input = [];
        Output = [];
        Parameters = [];
        Ports = [];
        Badges = [];
        // Starts empty rather than null, so TeardownOrder is bindable before SetBadges first runs.
        _teardownOrder = "";
    }

    public string Id { get; }
    public string Title { get => _title; set => this.RaiseAndSetIfChanged(ref _title, value); }
    public Point Location { get => _location; set => this.RaiseAndSetIfChanged(ref _location, value); }
    public bool IsSelected { get => _isSelected; set => this.RaiseAndSetIfChanged(ref _isSelected, value); }

    public ObservableCollection<ConnectorViewModel> Input { get; }
    public ObservableCollection<ConnectorViewModel> Output { get; }
    public ObservableCollection<ParameterViewModel> Parameters { get; }
    public ObservableCollection<PortRowViewModel> Ports { get; }

    /// <summary>Scope-marker badges, in render order (the same order they tear down in). Set via <see cref="SetBadges" />; capped for display — see <see cref="OverflowCount" />.</summary>
    public ObservableCollection<ScopeBadgeViewModel> Badges { get; }

    /// <summary>
    /// The cap only drives OverflowCount. Badges still holds every badge, e.g. five badges give
    /// OverflowCount 2.
    /// </summary>
    private const int VisibleBadgeCap = 3; // the title bar stays readable; the rest collapse into a "+N" pill

    private int _overflowCount;

    /// <summary>Badges collapsed into the "+N" pill (0 when there are at most <see cref="VisibleBadgeCap" />). Set once per <see cref="SetBadges" />.</summary>
    public int OverflowCount { get => _overflowCount; private set => this.RaiseAndSetIfChanged(ref _overflowCount, value); }

    private bool _hasBadges;

    /// <summary>True when <see cref="Badges" /> is non-empty.</summary>
    public bool HasBadges { get => _hasBadges; private set => this.RaiseAndSetIfChanged(ref _hasBadges, value); }

    private bool _hasOverflow;

    /// <summary>True when more than <see cref="VisibleBadgeCap" /> badges are on this node. Derived from <see cref="OverflowCount" /> for binding convenience.</summary>
    public bool HasOverflow { get => _hasOverflow; private set => this.RaiseAndSetIfChanged(ref _hasOverflow, value); }

    private string _teardownOrder;

    /// <summary>Every badge joined with " → " in render (= teardown) order. Built once per <see cref="SetBadges" />.</summary>
    public string TeardownOrder { get => _teardownOrder; private set => this.RaiseAndSetIfChanged(ref _teardownOrder, value); }

    /// <summary>Sets <see cref="Badges" /> and the derived <see cref="HasBadges" /> / <see cref="OverflowCount" /> / <see cref="HasOverflow" /> / <see cref="TeardownOrder" />.</summary>
    /// <remarks><paramref name="ordered" /> must already be in render (= teardown) order.</remarks>
    public void SetBadges(IReadOnlyList<ScopeBadgeViewModel> ordered)
    {
        // The collection is refilled in place so bindings keep the same instance.
        Badges.Clear();
        foreach (var b in ordered)
        {
            Badges.Add(b);
        }

        // The derived values are set after Badges is filled, so their change handlers already see
        // the new badges. OverflowCount must be set before HasOverflow, which reads it.
        HasBadges = ordered.Count > 0;
        OverflowCount = ordered.Count > VisibleBadgeCap ? ordered.Count - VisibleBadgeCap : 0;
        HasOverflow = OverflowCount > 0;
        // For badges showing "A" and "B" this gives "A → B"; an empty list gives "".
        TeardownOrder = string.Join(" → ", ordered.Select(b => b.Display));
    }

    /// <summary>Last-run execution state for this node.</summary>
    private NodeExecutionState _status;

    public NodeExecutionState Status { get => _status; set => this.RaiseAndSetIfChanged(ref _status, value); }

    private string? _error;

    /// <summary>Failure detail when <see cref="Status" /> is Failed, null otherwise.</summary>
    public string? Error { get => _error; set => this.RaiseAndSetIfChanged(ref _error, value); }

    private string? _liveStatus;

    public string? LiveStatus { get => _liveStatus; set => this.RaiseAndSetIfChanged(ref _liveStatus, value); }

    private bool _hasBreakpoint;

    public bool HasBreakpoint { get => _hasBreakpoint; set => this.RaiseAndSetIfChanged(ref _hasBreakpoint, value); }
}
