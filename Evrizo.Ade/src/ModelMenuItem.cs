using Evrizo.Shared.Ade;

namespace Evrizo.Ade;

/// <summary>
/// One row of the model picker: a disabled section header or a selectable choice.
/// </summary>
public sealed record ModelMenuItem(string Label, ModelChoice? Choice = null, bool Header = false);
