namespace Evrizo.Core.Execution;

/// <summary>Stacks variable sources: a name defined in a later layer wins over an earlier one.</summary>
public sealed class LayeredVariableSource : IVariableSource
{
    private readonly IVariableSource[] _layers;

    public LayeredVariableSource(params IVariableSource[] layers)
    {
        _layers = layers;
    }

    public bool TryGet(string name, out string? value)
    {
        for (int i = _layers.Length - 1; i >= 0; i--)
        {
            if (_layers[i].TryGet(name, out value)) return true;
        }
        value = null;
        return false;
    }
}
