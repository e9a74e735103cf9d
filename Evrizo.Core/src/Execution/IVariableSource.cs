namespace Evrizo.Core.Execution;

/// <summary>Supplies the values of <c>{{var.NAME}}</c> references.</summary>
public interface IVariableSource
{
    bool TryGet(string name, out string? value);
}
