using System.Windows.Input;
using Avalonia;
using Evrizo.Core.Abstractions;
using ReactiveUI;

namespace Evrizo.Ade.Flows;

/// <summary>A single editable parameter on the selected flow node.</summary>
public sealed record FlowKeyValue(string Key, string Value);

/// <summary>
/// A port on a flow node, drawn as a connector. Dragging from one and dropping
/// on another connector — on any node — creates a connection.
/// </summary>
public sealed class FlowConnectorViewModel : ReactiveObject
{
    /// <summary>
    /// IsInput decides which end of a drag becomes the model's output or input.
    /// </summary>
    public FlowConnectorViewModel(
        FlowNodeViewModel owner, string portName, PortKind kind, bool isInput)
    {
        Owner = owner;
        PortName = portName;
        Kind = kind;
        IsInput = isInput;
    }

    public FlowNodeViewModel Owner { get; }
    public string PortName { get; }
    /// <summary>
    /// The title is always the port name.
    /// </summary>
    public string Title => PortName;
    public PortKind Kind { get; }
    public bool IsInput { get; }

    private Point anchor;
    public Point Anchor { get => anchor; set => this.RaiseAndSetIfChanged(ref anchor, value); }

    private bool isConnected;
    /// <summary>
    /// Set only by the controller's recompute from the current connections, not by the connector.
    /// </summary>
    public bool IsConnected { get => isConnected; set => this.RaiseAndSetIfChanged(ref isConnected, value); }
}

/// <summary>An edge between two connectors, drawn as a Bezier wire.</summary>
public sealed class FlowConnectionViewModel
{
    /// <summary>
    /// The id is the model connection's id and is used to match model removals back to this view.
    /// </summary>
    public FlowConnectionViewModel(
        string id, FlowConnectorViewModel source, FlowConnectorViewModel target, ICommand removeCommand)
    {
        Id = id;
        Source = source;
        Target = target;
        // The controller shares one command for every wire; it receives this instance as its
        // parameter.
        RemoveCommand = removeCommand;
    }

    /// <summary>The connector the edge leaves.</summary>
    public FlowConnectorViewModel Source { get; }

    /// <summary>The connector the edge enters.</summary>
    public FlowConnectorViewModel Target { get; }
    public string Id { get; }
    public ICommand RemoveCommand { get; }
}
