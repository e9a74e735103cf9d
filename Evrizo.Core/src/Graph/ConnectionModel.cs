namespace Evrizo.Core.Graph;

/// <summary>
/// One directed edge from an output port to an input port. Edges are immutable; the graph replaces
/// or removes them as a whole.
/// </summary>
public sealed class ConnectionModel
{
    internal ConnectionModel(string id, string fromNode, string fromPort, string toNode, string toPort, int? capacityOverride = null)
    {
        Id = id;
        FromNode = fromNode;
        FromPort = fromPort;
        ToNode = toNode;
        ToPort = toPort;
        CapacityOverride = capacityOverride;
    }

    public string Id { get; }
    public string FromNode { get; }
    public string FromPort { get; }
    public string ToNode { get; }
    public string ToPort { get; }

    /// <summary>
    /// Per-edge queue capacity; null means the run's default edge capacity. Values below 1 are
    /// kept as written so the validator can report them.
    /// </summary>
    public int? CapacityOverride { get; }
}
