/*
 * Avalonia dialog whose two handlers close it, returning true for run and false for cancel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Evrizo.App.Views;

public partial class FlowRunInputsWindow : Window
{
    public FlowRunInputsWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The argument to Close becomes the result of an awaited ShowDialog call.
    /// </summary>
    private void OnRun(object? sender, RoutedEventArgs e) => Close(true);
    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);
}
