namespace Evrizo.Core.Abstractions;

/// <summary>The node that receives a flow's invocation values; the engine seeds it instead of executing it.</summary>
public interface IFlowEntry
{
}
