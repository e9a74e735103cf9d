namespace Evrizo.Core.Execution;

/// <summary>Variables from a fixed name → value map.</summary>
public sealed class DictionaryVariableSource : IVariableSource
{
    private readonly IReadOnlyDictionary<string, string> _values;

    public static DictionaryVariableSource Empty { get; } = new(new Dictionary<string, string>());

    public DictionaryVariableSource(IReadOnlyDictionary<string, string> values)
    {
        // The map is kept by reference, so later changes to a mutable dictionary passed in change
        // what TryGet finds.
        _values = values;
    }

    public bool TryGet(string name, out string? value)
    {
        if (_values.TryGetValue(name, out var found))
        {
            value = found;
            return true;
        }
        value = null;
        return false;
    }
}
