namespace Evrizo.Core.Automation;

/// <summary>
/// How a node addresses a UIA element — the user's SELECTION-MODE choice. An
/// AutomationId path is stable for the element itself (survives the element
/// moving/re-ordering among its siblings) but REQUIRES the target to have authored
/// a non-empty AutomationId. Name identifies by VISIBLE LABEL instead
/// (Name || HelpText), which works for elements without an AutomationId but
/// breaks if the label is reworded.
/// </summary>
public enum ElementSelectorKind
{
    /// <summary>Address by AutomationId path — stable anchored to the element itself;
    /// requires that each targeted element has an authored AutomationId.</summary>
    AutomationId,

    /// <summary>Address by visible label (Name || HelpText). A label-identified
    /// element CAN be reworded by its owning app, unlike an AutomationId — the user
    /// SELECTED this kind, trading that robustness for working against unauthored
    /// elements.</summary>
    Name,
}
