namespace Evrizo.Ade;

/// <summary>The one desktop process a state root may have.</summary>
public interface IDesktopInstance
{
    /// <summary>True when this process now owns the state root.</summary>
    bool Claim();

    /// <summary>Hands a launch's project (null for none) to the process that owns the root.</summary>
    void Forward(string? project);
}
