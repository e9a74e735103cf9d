namespace Evrizo.Core.Automation;

/// <summary>What a <c>waitElement</c> step waits for.</summary>
public enum WaitState
{
    Present,
    Absent,
}
