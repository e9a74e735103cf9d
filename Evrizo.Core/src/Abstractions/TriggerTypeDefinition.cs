namespace Evrizo.Core.Abstractions;

/// <summary>Declared metadata of an <see cref="ITriggerNode"/>.</summary>
public sealed class TriggerTypeDefinition
{
}
