namespace Evrizo.Core.Serialization;

/// <summary>
/// Explicit on-disk format selector for flow files.
/// </summary>
public enum FlowFormat
{
    /// <summary>
    /// Explicit values keep each member's number stable if members are reordered.
    /// </summary>
    Json = 0,
    Yaml = 1,
}
