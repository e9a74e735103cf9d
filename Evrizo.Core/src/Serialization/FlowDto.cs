namespace Evrizo.Core.Serialization;

/// <summary>
/// The on-disk shape of a flow file, shared by the JSON and YAML forms. Property order is the
/// order the JSON form writes.
/// </summary>
internal sealed class FlowDto
{
    public string? SchemaVersion { get; set; }
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset ModifiedAt { get; set; }
    public SortedDictionary<string, string?>? Variables { get; set; }
    public List<NodeDto>? Nodes { get; set; }
    public List<ConnectionDto>? Connections { get; set; }
}

internal sealed class NodeDto
{
    public string Id { get; set; } = "";
    public string TypeId { get; set; } = "";
    public SortedDictionary<string, string?>? Parameters { get; set; }
    public UiDto? Ui { get; set; }
}

internal sealed class UiDto
{
    public double X { get; set; }
    public double Y { get; set; }
}

internal sealed class ConnectionDto
{
    public string Id { get; set; } = "";
    public string FromNode { get; set; } = "";
    public string FromPort { get; set; } = "";
    public string ToNode { get; set; } = "";
    public string ToPort { get; set; } = "";
    public int? Capacity { get; set; }
}
