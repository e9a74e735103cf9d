/*
 * Ties the window to a NodeWizardViewModel: on each data context change it drops earlier
 * subscriptions, closes with true on save or inner flow and false on cancel, and answers path
 * requests with a single-file picker. Subscriptions are released on close.
 */
using System.Reactive.Disposables;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Evrizo.App.ViewModels;

namespace Evrizo.App.Views;

public partial class NodeWizardWindow : Window
{
    private IDisposable? _subs;

    public NodeWizardWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Closed += (_, _) => { _subs?.Dispose(); _subs = null; };
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Old subscriptions go first, so a replaced view model can no longer close this window.
        _subs?.Dispose();
        _subs = null;
        if (DataContext is not NodeWizardViewModel vm) return;
        var saveSub = vm.Save.Subscribe(_ => Close(true));
        var cancelSub = vm.Cancel.Subscribe(_ => Close(false));
        var innerFlowSub = vm.OpenInnerFlow.Subscribe(_ => Close(true));
        var pickPathSub = vm.PickPath.RegisterHandler(async ctx =>
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Choose file",
                AllowMultiple = false
            });
            // Replies null when nothing is picked or the file has no local path.
            ctx.SetOutput(files.Count > 0 ? files[0].TryGetLocalPath() : null);
        });
        _subs = new CompositeDisposable(saveSub, cancelSub, innerFlowSub, pickPathSub);
    }
}
