/*
 * Holds the observable state of one port on a graph node for a ReactiveUI view. Its owner, port
 * name and direction are fixed at construction, while its title, connection flag, anchor point and
 * menu items raise change notifications when a different value is assigned.
 */
using System.Collections.Generic;
using Avalonia;
using Evrizo.Core.Graph;
using ReactiveUI;

namespace Evrizo.App.ViewModels;

public sealed class ConnectorViewModel : ReactiveObject
{
    private string _title;
    private bool _isConnected;
    private Point _anchor;
    /// <summary>
    /// Starts as a shared empty array rather than null, so bindings see an empty menu until items
    /// are assigned.
    /// </summary>
    private IReadOnlyList<MenuItemViewModel> _menuItems = System.Array.Empty<MenuItemViewModel>();

    public ConnectorViewModel(NodeViewModel owner, string portName, PortDirection direction, string title)
    {
        Owner = owner;
        PortName = portName;
        Direction = direction;
        // The field is set first, so the following property assignment finds an equal value and
        // raises no change notification during construction.
        _title = title;
        Title = title;
    }

    public NodeViewModel Owner { get; }
    public string PortName { get; }
    public PortDirection Direction { get; }

    public string Title
    {
        get => _title;
        set => this.RaiseAndSetIfChanged(ref _title, value);
    }

    public bool IsConnected
    {
        get => _isConnected;
        set => this.RaiseAndSetIfChanged(ref _isConnected, value);
    }

    public Point Anchor
    {
        // Stays at the default (0, 0) until a caller assigns a position.
        get => _anchor;
        set => this.RaiseAndSetIfChanged(ref _anchor, value);
    }

    /// <summary>
    /// Per-port right-click menu items. Empty if the port has no
    /// actions worth showing.
    /// </summary>
    public IReadOnlyList<MenuItemViewModel> ContextMenuItems
    {
        get => _menuItems;
        set => this.RaiseAndSetIfChanged(ref _menuItems, value);
    }
}
