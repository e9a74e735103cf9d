using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evrizo.Core.Abstractions;
using Evrizo.Secrets;
using ReactiveUI;

namespace Evrizo.App.ViewModels;

/// <summary>The Secrets sheet: the platform-secret-store names only (names, never values).</summary>
public sealed class SecretsSettingsViewModel : ReactiveObject, IActivatableViewModel
{
    private readonly IPlatformSecretStore _store;
    private bool _showValue;
    private string? _errorMessage;
    private bool _isLoaded;
    private readonly ObservableAsPropertyHelper<string> _envVarPreview;

    public ViewModelActivator Activator { get; } = new();

    /// <summary>Names (no values), populated when the view-model is activated.</summary>
    public ObservableCollection<string> Names { get; } = [];

    /// <summary>Handled by the view: prompt the user to confirm an overwrite, return true on confirm.</summary>
    public Interaction<string, bool> ConfirmOverwrite { get; } = new();

    /// <summary>False when no desktop keyring is available (headless Linux).</summary>
    public bool CanManageSecrets { get; }


    private string _newName = "";
    public string NewName { get => _newName; set => this.RaiseAndSetIfChanged(ref _newName, value); }
    private string _newValue = "";
    public string NewValue { get => _newValue; set => this.RaiseAndSetIfChanged(ref _newValue, value); }
    public bool ShowValue { get => _showValue; set => this.RaiseAndSetIfChanged(ref _showValue, value); }

    public string? ErrorMessage { get => _errorMessage; set => this.RaiseAndSetIfChanged(ref _errorMessage, value); }

    /// <summary>True once the first name refresh has completed; pre-load usage must not overwrite.</summary>
    public bool IsLoaded { get => _isLoaded; set => this.RaiseAndSetIfChanged(ref _isLoaded, value); }

    public string EnvVarPreview => _envVarPreview.Value;

    public ReactiveCommand<Unit, Unit> SaveCommand { get; }
    public ReactiveCommand<string, Unit> DeleteCommand { get; }

    public SecretsSettingsViewModel(IPlatformSecretStore store, bool canManage)
    {
        _store = store;
        CanManageSecrets = canManage;

        // Preview is empty unless the name has at least one ASCII letter or digit, the same test
        // SaveCommand uses.
        _envVarPreview = this.WhenAnyValue(x => x.NewName, name =>
            IsValidName(name) ? CredentialStore.EnvVarName(name) : "")
            .ToProperty(this, x => x.EnvVarPreview);

        // Whitespace-only values are rejected; names are checked only by IsValidName.
        var canSave = this.WhenAnyValue(
            x => x.NewName,
            x => x.NewValue,
            x => x.IsLoaded,
            (name, value, loaded) => loaded && IsValidName(name) && !string.IsNullOrWhiteSpace(value));

        SaveCommand = ReactiveCommand.CreateFromTask(SaveAsync, canSave);
        // No canExecute: delete stays enabled before loading and on platforms where
        // CanManageSecrets is false.
        DeleteCommand = ReactiveCommand.CreateFromTask<string>(DeleteAsync);

        // Belt-and-suspenders: if a platform impl (e.g. libsecret on a headless Linux session)
        // throws synchronously the first time it's touched, surface it instead of killing activation.
        SaveCommand.ThrownExceptions.Subscribe(ex => ErrorMessage = Describe(ex));
        DeleteCommand.ThrownExceptions.Subscribe(ex => ErrorMessage = Describe(ex));

        this.WhenActivated(disposables =>
        {
            // Deactivation cancels any in-flight refresh.
            var cts = new CancellationTokenSource();
            disposables(Disposable.Create(() => { cts.Cancel(); cts.Dispose(); }));

            // Refresh on activation: the keyring enumeration isn't free.
            _ = Task.Run(() => RefreshNamesAsync(cts.Token, markLoaded: true));
        });
    }

    /// <summary>
    /// Requires at least one ASCII letter or digit anywhere; other characters are allowed, e.g.
    /// "-a-" passes and "--" fails.
    /// </summary>
    private static bool IsValidName(string? name) =>
        !string.IsNullOrEmpty(name) && name.Any(char.IsAsciiLetterOrDigit);

    private async Task SaveAsync(CancellationToken ct)
    {
        // Captures this and snapshots NewName/NewValue before any await, so edits made while the
        // overwrite prompt is open don't change what gets stored.
        var v = this;
        var name = NewName;
        var value = NewValue;
        // Overwrite detection relies on the last refreshed Names; before IsLoaded the list is
        // empty, which is why canSave requires loaded.
        if (Names.Contains(name))
        {
            var confirmed = await ConfirmOverwrite.Handle(name);
            if (!confirmed) { return; }
        }
        await Task.Run(async () =>
        {
            try
            {
                await _store.StoreAsync(name, value, ct);
                // Propagate cancellation instead of mutating the (replaced) view-model. The token
                // fires on UI-thread ViewModel switch (Settings close/reopen), so this is load-bearing.
                if (ct.IsCancellationRequested) { return; }
                // Property changes go to the main thread; the background continuation must not
                // raise change notifications itself.
                RxSchedulers.MainThreadScheduler.Schedule(() =>
                {
                    v.ErrorMessage = null;
                    v.NewName = "";
                    v.NewValue = "";
                    v.ShowValue = false;
                });
                // Runs after the field reset is only scheduled, so the reset and the refreshed
                // Names may land in either order.
                await v.RefreshNamesAsync(ct);
            }
            catch (Exception ex) when (
                ex is InvalidSecretNameException or SecretAlreadyExistsException or SecretStoreException)
            {
                RxSchedulers.MainThreadScheduler.Schedule(() =>
                {
                    // Errors are dropped once cancelled, matching the success path.
                    if (ct.IsCancellationRequested) { return; }
                    v.ErrorMessage = SecretsSettingsViewModel.Describe(ex);
                });
            }
        });
    }

    private async Task DeleteAsync(string name, CancellationToken ct)
    {
        var v = this;
        await Task.Run(async () =>
        {
            try
            {
                await _store.DeleteAsync(name, ct);
                // Same cancellation rule as SaveAsync: don't mutate a replaced view-model.
                if (ct.IsCancellationRequested) { return; }
                RxSchedulers.MainThreadScheduler.Schedule(() =>
                {
                    v.ErrorMessage = null;
                });
                await v.RefreshNamesAsync(ct);
            }
            catch (Exception ex) when (
                ex is InvalidSecretNameException or SecretNotFoundException or SecretStoreException)
            {
                RxSchedulers.MainThreadScheduler.Schedule(() =>
                {
                    if (ct.IsCancellationRequested) { return; }
                    v.ErrorMessage = SecretsSettingsViewModel.Describe(ex);
                });
            }
        });
    }

    /// <summary>
    /// Lists names through the store and applies them on the main thread. A list failure clears
    /// Names rather than leaving stale entries. Only the activation refresh passes markLoaded, so
    /// IsLoaded turns true after the first attempt even when that attempt failed.
    /// </summary>
    private async Task RefreshNamesAsync(CancellationToken ct, bool markLoaded = false)
    {
        IReadOnlyList<string>? names = null; Exception? error = null;
        // Only these two exception types are turned into an ErrorMessage; anything else faults the
        // unobserved activation task.
        try { names = await _store.ListAsync(ct); }
        catch (Exception ex) when (ex is PlatformNotSupportedException or SecretStoreException) { error = ex; }

        // A cancelled refresh never schedules UI work, so a deactivated view-model keeps its
        // previous Names.
        if (ct.IsCancellationRequested) { return; }

        // OAPH / list updates happen on the platform's standard main-thread scheduler.
        RxSchedulers.MainThreadScheduler.Schedule(() =>
        {
            // Checked again because cancellation can arrive between scheduling and running on the
            // main thread.
            if (ct.IsCancellationRequested) { return; }
            if (error is not null)
            {
                Names.Clear();
                ErrorMessage = Describe(error);
            }
            else
            {
                Names.Clear();
                foreach (var n in names!) { Names.Add(n); }
            }
            if (markLoaded) { IsLoaded = true; }
        });
    }

    /// <summary>
    /// Only SecretStoreException messages reach the user verbatim; other handled types get a
    /// generic sentence.
    /// </summary>
    private static string Describe(Exception ex) => ex is PlatformNotSupportedException
        ? "Secret storage isn’t available on this platform."
        : ex is SecretStoreException sse ? sse.Message : "Could not complete the operation.";
}

/// <summary>The settings screen: hosts the Secrets sheet.</summary>
public sealed class SettingsViewModel : ReactiveObject
{
    public SettingsViewModel(SecretsSettingsViewModel secrets) => Secrets = secrets;
    public SecretsSettingsViewModel Secrets { get; }
}
