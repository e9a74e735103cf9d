using Evrizo.Core.Abstractions;

namespace Evrizo.Core.Graph;

/// <summary>
/// One node placed in a graph: its type, position, raw parameter text and the ports resolved for
/// those parameters. Ports are re-resolved only through
/// <see cref="GraphModel.ReconcileInputs"/>/<see cref="GraphModel.ReconcileOutputs"/>, so a
/// parameter change followed by a reconcile can drop the connections of vanished ports.
/// </summary>
public sealed class NodeModel
{
    private readonly Dictionary<string, string> _parameters;

    internal NodeModel(string id, string typeId, double x, double y, Dictionary<string, string> parameters)
    {
        Id = id;
        TypeId = typeId;
        X = x;
        Y = y;
        _parameters = parameters;
    }

    public string Id { get; }
    public string TypeId { get; }
    public double X { get; internal set; }
    public double Y { get; internal set; }

    /// <summary>Input ports as resolved for the current parameters.</summary>
    public IReadOnlyList<PortDescriptor> Inputs { get; internal set; } = [];

    /// <summary>Output ports as resolved for the current parameters.</summary>
    public IReadOnlyList<PortDescriptor> Outputs { get; internal set; } = [];

    /// <summary>Raw parameter text keyed by parameter name.</summary>
    public IReadOnlyDictionary<string, string> Parameters => _parameters;

    /// <summary>Sets or replaces one parameter; the ports are not re-resolved here.</summary>
    public void SetParameter(string name, string value)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Parameter name must be non-empty.", nameof(name));
        _parameters[name] = value;
    }
}
