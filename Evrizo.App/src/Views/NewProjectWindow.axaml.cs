using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Evrizo.App.ViewModels;
using Evrizo.Core.Project;

namespace Evrizo.App.Views;

/// <summary>
/// Collects where and how to make a new project. The dialog result is the request, or null when
/// cancelled; the scaffold checks the values.
/// </summary>
public partial class NewProjectWindow : Window
{
    public NewProjectWindow()
    {
        InitializeComponent();
    }

    private async void OnBrowse(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new()
        {
            Title = "Folder for the new project",
            AllowMultiple = false,
        });
        if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } path)
            FolderBox.Text = path;
    }

    private void OnCreate(object? sender, RoutedEventArgs e) => Close(new NewProjectRequest(
        FolderBox.Text ?? "",
        NameBox.Text ?? "",
        DescriptionBox.Text ?? "",
        TemplateBox.SelectedIndex == 0 ? ProjectTemplate.Empty : ProjectTemplate.Starter,
        SafetyBox.IsChecked == true));

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(null);
}
