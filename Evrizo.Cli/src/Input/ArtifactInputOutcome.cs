namespace Evrizo.Cli.Input;

/// <summary>
/// The closed outcome of reading one flat-JSON artifact: the caller alone decides
/// what each one means.
/// </summary>
internal enum ArtifactInputOutcome
{
    /// <summary>
    /// Success is zero, so a default-initialized outcome reads as Success.
    /// </summary>
    Success,
    Invalid,
    FileNotFound,
}
