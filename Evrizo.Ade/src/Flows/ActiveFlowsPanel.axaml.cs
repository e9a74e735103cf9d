using Avalonia.Controls;

namespace Evrizo.Ade.Flows;

/// <summary>
/// Sidebar view of running flows, automation triggers and recent runs. Active rows can be
/// opened or stopped; trigger rows can be toggled, run now, opened or deleted.
/// </summary>
public sealed partial class ActiveFlowsPanel : UserControl
{
    /// <summary>
    /// Loads the markup; row buttons bind commands through this control's DataContext, so it must
    /// be set.
    /// </summary>
    public ActiveFlowsPanel() => InitializeComponent();
}
