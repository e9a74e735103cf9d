namespace Evrizo.Core.Serialization;

/// <summary>
/// The identity and header of a flow file: everything in the document except its graph and
/// variables.
/// </summary>
/// <param name="Id">Stable flow id; run records refer to the flow by it.</param>
/// <param name="Name">Display name; null when the file has none.</param>
/// <param name="Description">Free text; empty when the file has none.</param>
public sealed record FlowMetadata(
    string Id, string? Name, string Description, DateTimeOffset CreatedAt, DateTimeOffset ModifiedAt);
