namespace Evrizo.Nodes.Diagnostics;

/// <summary>
/// Outcome classification for a single diagnostic check.
/// </summary>
public enum DoctorStatus
{
    /// <summary>The check passed.</summary>
    Ok,

    /// <summary>The check passed but with a caveat worth surfacing.</summary>
    Warning,

    /// <summary>The check failed.</summary>
    Failed
}
