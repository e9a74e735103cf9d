namespace Evrizo.Core.Automation;

/// <summary>
/// A parsed script: its steps, the variables of its inline <c>vars:</c> block, and any errors
/// (each with its line). The steps are to be run only when <see cref="Ok"/>.
/// </summary>
public sealed record AutomationScript(
    IReadOnlyList<AutomationCommand> Commands,
    IReadOnlyDictionary<string, string> Vars,
    IReadOnlyList<AutomationParseError> Errors)
{
    public bool Ok => Errors.Count == 0;

    /// <summary>The variables a run starts with: the inline block, overridden by the request's.</summary>
    public IReadOnlyDictionary<string, string> SeedVars(IReadOnlyDictionary<string, string>? requestVars)
    {
        var seeded = new Dictionary<string, string>(Vars, StringComparer.Ordinal);
        foreach (var (name, value) in requestVars ?? new Dictionary<string, string>())
            seeded[name] = value;
        return seeded;
    }
}
