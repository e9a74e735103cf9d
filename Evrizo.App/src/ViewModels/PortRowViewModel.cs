using Evrizo.Core.Abstractions;
using Evrizo.Core.Graph;

namespace Evrizo.App.ViewModels;

// Presentation model for one node port ("in: name (Kind)" / "out: name (Kind)").
public sealed class PortRowViewModel
{
    public PortRowViewModel(string name, PortDirection direction, PortKind kind)
    {
        Name = name;
        Direction = direction;
        Kind = kind;
    }

    public string Name { get; }
    public PortDirection Direction { get; }
    public PortKind Kind { get; }
    /// <summary>
    /// Any direction other than PortDirection.Input is shown as "out", and Kind prints through its
    /// string conversion.
    /// </summary>
    public string Display => $"{(Direction == PortDirection.Input ? "in" : "out")}: {Name} ({Kind})";
}
