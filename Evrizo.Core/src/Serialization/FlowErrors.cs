namespace Evrizo.Core.Serialization;

/// <summary>
/// Errors raised with the same wording by the JSON and YAML readers and writers.
/// </summary>
internal static class FlowErrors
{
    /// <summary>Largest flow document read or written, in UTF-8 bytes.</summary>
    public const int MaxDocumentBytes = 8 * 1024 * 1024;

    public static FlowFormatException DocumentTooLarge() =>
        new($"flow document is larger than {MaxDocumentBytes / (1024 * 1024)} MiB.");

    public static FlowFormatException NonFiniteUi(string nodeId) =>
        new($"node '{nodeId}': ui coordinates must be finite numbers.");
}
