/*
 * Code-behind for a provider settings panel. Button, key and checkbox events are forwarded to the
 * ProviderSettingsViewModel held in DataContext, and two size handlers adapt the layout to the
 * panel's width. The panel also tracks whether the quota details section is really on screen. It
 * does this by watching IsVisible on that control and on each of its visual ancestors, and it
 * refreshes the provider each time the section becomes visible with quota and models both shown.
 * The ancestor list is captured on Loaded and detached on Unloaded, so the handlers are removed
 * when the control leaves the tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Data;
using Avalonia.VisualTree;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade;

public sealed partial class ProviderPanel : UserControl
{
    /// <summary>
    /// The provider last refreshed because the section became visible. Comparing against it keeps
    /// repeated visibility events from starting another refresh until the section is hidden or the
    /// data context changes.
    /// </summary>
    private ProviderSettingsViewModel? visibleQuota;
    private Visual[] quotaAncestors = [];

    public ProviderPanel()
    {
        InitializeComponent();
        QuotaDetails.Loaded += (_, _) =>
        {
            // QuotaDetails is prepended because its own IsVisible counts as much as any
            // ancestor's. The list is fixed at load time.
            quotaAncestors = QuotaDetails.GetVisualAncestors().Prepend(QuotaDetails).ToArray();
            foreach (var visual in quotaAncestors)
                visual.PropertyChanged += VisibilityChanged;
            UpdateQuotaVisibility();
        };
        QuotaDetails.Unloaded += (_, _) =>
        {
            foreach (var visual in quotaAncestors)
                visual.PropertyChanged -= VisibilityChanged;
            quotaAncestors = [];
            // Clearing this means the next load that finds the section visible refreshes again.
            visibleQuota = null;
        };
        QuotaDetails.DataContextChanged += (_, _) => UpdateQuotaVisibility();
    }

    private void VisibilityChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Visual.IsVisibleProperty)
            UpdateQuotaVisibility();
    }

    private async void UpdateQuotaVisibility()
    {
        // The result is non-null only when ancestors were captured, every one of them is visible,
        // and the data context is a provider with both ShowQuota and ShowModels set.
        var current = quotaAncestors.Length > 0 && quotaAncestors.All(visual => visual.IsVisible)
            && QuotaDetails.DataContext is ProviderSettingsViewModel { ShowQuota: true, ShowModels: true } provider
            ? provider
            : null;
        // Only a change to a different provider, or from null to a provider, leads to a refresh.
        // Hiding the section just resets the value to null, so the next showing refreshes again.
        if (ReferenceEquals(visibleQuota, current))
            return;
        visibleQuota = current;
        if (current is not null)
            await current.RefreshAsync();
    }

    /// <summary>
    /// This cast throws if DataContext is not a ProviderSettingsViewModel, and the handlers below
    /// rely on it.
    /// </summary>
    private ProviderSettingsViewModel Editor => (ProviderSettingsViewModel)DataContext!;

    private void Catalog(object sender, RoutedEventArgs e) => Editor.Catalog();
    private void Back(object sender, RoutedEventArgs e) => Editor.Back();
    private void Cancel(object sender, RoutedEventArgs e)
    {
        // During a login form, cancel steps back instead of cancelling the whole edit.
        if (Editor.Form?.Login == true)
            Editor.Back();
        else
            Editor.Cancel();
    }
    private void Pick(object sender, RoutedEventArgs e) => Editor.Pick(((CatalogItem)((Control)sender).DataContext!).Kind);
    private async void Quick(object sender, RoutedEventArgs e) => await Editor.QuickAsync((ProviderKind)((Control)sender).DataContext!);
    private void OpenConnection(object sender, RoutedEventArgs e) => Editor.Open(((ConnectionItem)((Control)sender).DataContext!).Connection.Id);
    private void OwnKey(object sender, RoutedEventArgs e) => Editor.Form?.OwnKey();
    private async void Verify(object sender, RoutedEventArgs e) => await Editor.VerifyAsync();
    private async void SaveUnchecked(object sender, RoutedEventArgs e) => await Editor.SaveUncheckedAsync();
    private void Edit(object sender, RoutedEventArgs e) => Editor.Edit();
    private void ConfirmDrop(object sender, RoutedEventArgs e) => Editor.Confirm = true;
    private void Keep(object sender, RoutedEventArgs e) => Editor.Confirm = false;
    private async void Drop(object sender, RoutedEventArgs e) => await Editor.DisconnectAsync();
    private async void Refresh(object sender, RoutedEventArgs e) => await Editor.RefreshAsync();
    private async void AddModel(object sender, RoutedEventArgs e) => await Editor.AddAsync();
    private async void AddKey(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Enter or Key.Return)
        {
            e.Handled = true;
            await Editor.AddAsync();
        }
    }
    private static ModelItem Row(object sender) => (ModelItem)((Control)sender).DataContext!;
    private async void Mark(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox { DataContext: ModelItem item } box)
            return;
        // The checkbox is reset to the model's Marked value, so the displayed state follows the
        // model rather than the click.
        box.SetCurrentValue(ToggleButton.IsCheckedProperty, item.Model.Marked);
        await Editor.ModelAsync(item, "provider-mark");
    }
    private static void ResizeSteps(object? sender, SizeChangedEventArgs e)
    {
        if (sender is UniformGrid grid)
            grid.Columns = Math.Clamp((int)(e.NewSize.Width / 112), 1, 3);
    }
    private static void ResizeProviderContent(object? sender, SizeChangedEventArgs e)
    {
        if (sender is Control control)
            control.Classes.Set("narrow", e.NewSize.Width < 430);
    }
    private async void MakeDefault(object sender, RoutedEventArgs e) => await Editor.ModelAsync(Row(sender), "provider-default");
    private async void RemoveModel(object sender, RoutedEventArgs e) => await Editor.ModelAsync(Row(sender), "provider-remove-model");
    private void ContextKey(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Enter or Key.Return))
            return;
        e.Handled = true;
        // Enter reuses SaveContext, passing the key event as the routed arguments.
        SaveContext(sender, e);
    }
    private async void AccessKey(object sender, KeyEventArgs e)
    {
        // Enter verifies only from a text box and only while the editor is not busy, so repeated
        // presses don't start overlapping verifications.
        if (e.Key is Key.Enter or Key.Return && e.Source is TextBox && !Editor.Busy)
        {
            e.Handled = true;
            await Editor.VerifyAsync();
        }
    }
    private async void SaveContext(object sender, RoutedEventArgs e)
    {
        // This matches on DataContext instead of using Editor, so a replaced context is skipped
        // without throwing. The text is trimmed and may be null.
        if (sender is TextBox { DataContext: ModelItem item } box && DataContext is ProviderSettingsViewModel provider)
            await provider.ContextAsync(item, box.Text?.Trim());
    }
}
