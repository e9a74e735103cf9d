namespace Evrizo.Core.Abstractions;

/// <summary>Read access to a node's parameters by name.</summary>
public sealed class ParameterBag
{
    private readonly IReadOnlyDictionary<string, string> _values;

    public ParameterBag(IReadOnlyDictionary<string, string> values) => _values = values;

    /// <summary>The parameter's text, or null when it is not set.</summary>
    public string? Get(string name) => _values.TryGetValue(name, out var value) ? value : null;
}
