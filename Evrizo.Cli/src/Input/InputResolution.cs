namespace Evrizo.Cli.Input;

/// <summary>
/// Contract 000k §5 input resolution: validates and reads a run's inputs. <c>--input-file</c> is mutually exclusive
/// with <c>--input</c> (a recoverable input error); missing/empty/invalid file contents are COMMAND_FAILED (spec §5.7).
/// </summary>
internal sealed record InputResolution(InputOutcome Outcome, string? Message = null);
