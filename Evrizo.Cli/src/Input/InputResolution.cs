namespace Evrizo.Cli.Input;

/// <summary>
/// Input resolution: validates and reads a run's inputs. <c>--input-file</c> is mutually exclusive
/// with <c>--input</c> (a recoverable input error); missing/empty/invalid file contents are COMMAND_FAILED.
/// </summary>
internal sealed record InputResolution(InputOutcome Outcome, string? Message = null);
