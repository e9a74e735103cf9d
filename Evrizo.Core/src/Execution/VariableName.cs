namespace Evrizo.Core.Execution;

/// <summary>The rule for flow variable names: one or more of A–Z, a–z, 0–9 and '_'.</summary>
public static class VariableName
{
    public static bool IsValid(string? name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        foreach (var c in name)
        {
            if (!(char.IsAsciiLetterOrDigit(c) || c == '_')) return false;
        }
        return true;
    }
}
