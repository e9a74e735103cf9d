namespace Evrizo.Cli.Output;

/// <summary>
/// The <c>convert</c> command's JSON result; <paramref name="From"/> and <paramref name="To"/>
/// are "json" or "yaml", and <paramref name="From"/> is null when the file could not be read.
/// </summary>
internal sealed record ConvertResultDto(bool Converted, string? From, string To, string? Error);
