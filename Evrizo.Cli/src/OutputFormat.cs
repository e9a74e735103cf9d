namespace Evrizo.Cli;

/// <summary>
/// How a command writes its result: human-readable text or JSON.
/// </summary>
internal enum OutputFormat
{
    /// <summary>
    /// Human is zero, so an unset or default OutputFormat means human output.
    /// </summary>
    Human,
    Json,
}
