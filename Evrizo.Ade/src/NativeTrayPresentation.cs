using Avalonia.Controls;

namespace Evrizo.Ade;

/// <summary>Adapt Avalonia's tray icon and menu to a testable presentation interface.</summary>
internal sealed class NativeTrayPresentation(TrayIcon icon, NativeMenuItem open) : ITrayPresentation
{
	/// <summary>
	/// Write-only setters keep the interface free of Avalonia types.
	/// </summary>
	public string ToolTip { set => icon.ToolTipText = value; }
	public string OpenLabel { set => open.Header = value; }
}
