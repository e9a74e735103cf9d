namespace Evrizo.Core.Abstractions;

/// <summary>How a merge node joins its branches.</summary>
public enum MergeMode
{
    /// <summary>Wait for every branch and emit them as one ordered list.</summary>
    Blocking,
    /// <summary>Forward each branch's message as it arrives.</summary>
    NonBlocking,
    /// <summary>Reassemble the parts of a scattered message.</summary>
    Gather,
}
