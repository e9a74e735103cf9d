/*
 * Models one link between two connector view models for binding. It has a fixed id, a single
 * context-menu item that passes this connection to the remove command, and a source and target
 * that can be reassigned, with each change raising property-changed notification.
 */
using System.Collections.Generic;
using System.Windows.Input;
using ReactiveUI;

namespace Evrizo.App.ViewModels;

/// <summary>A connection between two connectors; endpoints are swappable for reconnecting.</summary>
public sealed class ConnectionViewModel : ReactiveObject
{
    private ConnectorViewModel _source;
    private ConnectorViewModel _target;

    public ConnectionViewModel(
        string id,
        ConnectorViewModel source,
        ConnectorViewModel target,
        ICommand removeCommand)
    {
        Id = id;
        _source = source;
        _target = target;
        ContextMenuItems = new[]
        {
            new MenuItemViewModel
            {
                Header = "Delete connection",
                Command = removeCommand,
                CommandParameter = this,
            },
        };
    }

    public string Id { get; }

    public IReadOnlyList<MenuItemViewModel> ContextMenuItems { get; }

    public ConnectorViewModel Source
    {
        get => _source;
        // RaiseAndSetIfChanged notifies only when the new connector differs from the old one, so
        // assigning the same endpoint again raises nothing.
        set => this.RaiseAndSetIfChanged(ref _source, value);
    }

    public ConnectorViewModel Target
    {
        get => _target;
        set => this.RaiseAndSetIfChanged(ref _target, value);
    }
}
