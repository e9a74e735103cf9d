namespace Evrizo.Core.Automation;

/// <summary>
/// The comparison operators of <c>assert</c> and <c>waitElement</c>. They compare text ordinally:
/// case and whitespace count.
/// </summary>
public static class AutomationOperators
{
    public static IReadOnlyList<string> All { get; } = ["equals", "notEquals", "contains", "isEmpty", "isNotEmpty"];

    /// <summary>True for the operators that compare against a value.</summary>
    public static bool TakesComparand(string op) => op is "equals" or "notEquals" or "contains";

    /// <summary>The comparison's result, or null for an operator this list does not hold.</summary>
    public static bool? Evaluate(string op, string actual, string? comparand) => op switch
    {
        "equals" => actual == (comparand ?? ""),
        "notEquals" => actual != (comparand ?? ""),
        "contains" => actual.Contains(comparand ?? "", StringComparison.Ordinal),
        "isEmpty" => actual.Length == 0,
        "isNotEmpty" => actual.Length > 0,
        _ => null,
    };
}
