using Avalonia.Controls;

namespace Evrizo.App;

public partial class MainWindow : Window
{
}
