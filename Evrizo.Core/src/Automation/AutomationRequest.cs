namespace Evrizo.Core.Automation;

/// <summary>A script run for a helper.</summary>
/// <param name="Script">The YAML script, parsed by the helper with <see cref="AutomationScriptParser"/>.</param>
/// <param name="TimeoutMs">Budget for the whole run.</param>
/// <param name="ElementTimeoutMs">Budget for finding one control, and the default wait.</param>
/// <param name="InterKeyDelayMs">Pause between typed characters.</param>
/// <param name="Vars">Variables the script's <c>${name}</c> references start with.</param>
/// <param name="TargetPid">A process to attach before the first step.</param>
public sealed record AutomationRequest(
    string Script,
    int TimeoutMs,
    int ElementTimeoutMs,
    int InterKeyDelayMs,
    IReadOnlyDictionary<string, string>? Vars = null,
    int? TargetPid = null,
    int SchemaVersion = AutomationProtocol.SchemaVersion);
