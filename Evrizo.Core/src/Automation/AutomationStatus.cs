namespace Evrizo.Core.Automation;

/// <summary>How an automation run or inspection ended; the members are the wire values.</summary>
public enum AutomationStatus
{
    ok,
    fail,
}
