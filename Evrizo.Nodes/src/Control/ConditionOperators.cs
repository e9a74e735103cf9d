namespace Evrizo.Nodes.Control;

/// <summary>Shared predicate evaluation for the control nodes.</summary>
internal static class ConditionOperators
{
    /// <summary>Evaluates one of the supported comparison operators against a string.
    /// The <paramref name="value"/> is whatever the upstream node put on the predicate
    /// port (stringified), and <paramref name="compareTo"/> is the constant the author
    /// typed in. Returns null for an unknown operator so the caller can fail fast
    /// rather than silently route to the wrong output.</summary>
    public static bool? Evaluate(string op, string? value, string compareTo) => op switch
    {
        "isEmpty" => string.IsNullOrWhiteSpace(value),
        "isNotEmpty" => !string.IsNullOrWhiteSpace(value),
        "equals" => string.Equals(value, compareTo, StringComparison.Ordinal),
        "notEquals" => !string.Equals(value, compareTo, StringComparison.Ordinal),
        "contains" => value?.Contains(compareTo, StringComparison.Ordinal) == true,
        _ => null,
    };

    /// <summary>All supported operators, in the order they appear in the dropdown.</summary>
    public static readonly string[] All =
        { "isEmpty", "isNotEmpty", "equals", "notEquals", "contains" };
}
