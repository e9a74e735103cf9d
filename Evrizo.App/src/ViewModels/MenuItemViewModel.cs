using System.Collections.Generic;
using System.Windows.Input;
namespace Evrizo.App.ViewModels;
/// <summary>A single entry in the view model's native menu (File, Edit, View, Help ...). <see cref="Command" /> may be null (separators / pure submenus); <see cref="CommandParameter" /> is passed through to the command.</summary>
public sealed class MenuItemViewModel
{
    /// <summary>
    /// Menu text shown for this entry.
    /// </summary>
    public string Header { get; init; } = "";
    public ICommand? Command { get; init; }
    public object? CommandParameter { get; init; }
    /// <summary>
    /// Null for a leaf entry; a non-null list makes this entry a submenu of these entries.
    /// </summary>
    public IReadOnlyList<MenuItemViewModel>? Items { get; init; }
}
