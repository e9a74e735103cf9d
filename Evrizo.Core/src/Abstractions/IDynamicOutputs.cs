namespace Evrizo.Core.Abstractions;

/// <summary>A node whose outputs depend on its parameters.</summary>
public interface IDynamicOutputs
{
    IReadOnlyList<PortDescriptor> ResolveOutputs(IReadOnlyDictionary<string, string> parameters);
}
