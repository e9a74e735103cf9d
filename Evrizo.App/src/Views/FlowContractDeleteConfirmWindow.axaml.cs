using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Evrizo.App.Views;

public partial class FlowContractDeleteConfirmWindow : Window
{
    public FlowContractDeleteConfirmWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The dialog result true tells the caller to delete both nodes of the pair.
    /// </summary>
    private void OnDelete(object? sender, RoutedEventArgs e) => Close(true);
    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);
}
