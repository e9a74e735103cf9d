using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Evrizo.Ade.Coordinator;

/// <summary>
/// Avalonia "View" for the "coordinator" surface.
/// </summary>
public sealed partial class CoordinatorPanel : UserControl
{
    /// <summary>
    /// Loads the XAML layout; every binding, item commands included, reads DataContext.
    /// </summary>
    public CoordinatorPanel() => InitializeComponent();
}
