namespace Evrizo.Core.Automation;

/// <summary>The window-state steps.</summary>
public enum WindowStateKind
{
    Minimize,
    Maximize,
    Restore,
    Close,
}
