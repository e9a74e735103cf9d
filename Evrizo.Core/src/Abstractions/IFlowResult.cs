namespace Evrizo.Core.Abstractions;

/// <summary>The node whose output is the flow's single official result.</summary>
public interface IFlowResult
{
}
