/*
 * Avalonia dialog window; its run and cancel handlers close it, handing true or false back to
 * ShowDialog callers.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Evrizo.App.Views;

public partial class NodeRunInputsWindow : Window
{
    public NodeRunInputsWindow()
    {
        InitializeComponent();
    }

    private void OnRun(object? sender, RoutedEventArgs e) => Close(true);
    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);
}
