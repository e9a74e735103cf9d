using Evrizo.Core.Serialization;

namespace Evrizo.Core.Validation;

/// <summary>
/// Issues come back as a list rather than thrown, so one call can report several.
/// </summary>
public interface IFlowValidator
{
    /// <summary>Validates <paramref name="flow"/> against its declared schema and the node registry.</summary>
    IReadOnlyList<FlowDiagnostic> Validate(FlowDocument flow);
}
