namespace Evrizo.Core.Debug;

/// <summary>How a paused run resumes.</summary>
public enum StepMode
{
    /// <summary>Run on until the next breakpoint.</summary>
    Continue,

    /// <summary>Run the paused activation and pause before the next one.</summary>
    OneActivation,
}
