namespace Evrizo.Ade;

/// <summary>What closing the main window does instead of ending the process.</summary>
public enum CloseAction
{
    Minimize,
    Hide,
}
