using System.Text.Json;

namespace Evrizo.Cli.Input;

/// <summary>
/// The closed resolution outcome of one `--input` operand for `flow run`.
/// </summary>
internal enum InputOutcome
{
    /// <summary>
    /// Injected is zero, so a default-initialized InputOutcome reads as Injected.
    /// </summary>
    Injected,
    Skipped,
    NodeAmbiguous,
    BothSourcesGiven,
    InputFileNotFound,
}
