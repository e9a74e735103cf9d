using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Evrizo.Ade;

/// <summary>The archive prompt: names the session and closes with the user's answer.</summary>
sealed partial class DeleteSessionDialog : Window
{
    public DeleteSessionDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The Cancel button is marked IsCancel, so Escape also closes the dialog with false.
    /// </summary>
    void Cancel(object sender, RoutedEventArgs args)
        => Close(false);

    void Confirm(object sender, RoutedEventArgs args)
        => Close(true);
}
