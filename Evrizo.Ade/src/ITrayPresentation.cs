namespace Evrizo.Ade;

/// <summary>The texts of the tray icon and its menu.</summary>
public interface ITrayPresentation
{
    string ToolTip { set; }

    string OpenLabel { set; }
}
