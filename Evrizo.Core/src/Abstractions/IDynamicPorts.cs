namespace Evrizo.Core.Abstractions;

/// <summary>A node whose inputs depend on its parameters.</summary>
public interface IDynamicPorts
{
    IReadOnlyList<PortDescriptor> ResolveInputs(IReadOnlyDictionary<string, string> parameters);
}
