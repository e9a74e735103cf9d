namespace Evrizo.Core.Automation;

/// <summary>
/// A script argument as written: literal text or a template with <c>${name}</c> references, which
/// <see cref="ScriptTemplate.Resolve"/> fills in at run time.
/// </summary>
public sealed record ScriptValue(string Raw)
{
    /// <summary>True when the text holds a <c>${name}</c> reference, so its value is known only at run time.</summary>
    public bool HasVars => ScriptTemplate.HasReference(Raw);
}
