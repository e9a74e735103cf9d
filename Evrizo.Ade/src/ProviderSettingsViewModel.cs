/*
 * Runs a provider settings screen with three steps: pick a provider from a catalog, fill an access
 * form, then manage the chosen connection's models. Every server call goes through the injected
 * send delegate. A reply that carries a ProviderState goes to Apply, which keeps only newer state,
 * and NotifyView then rebuilds the two SourceLists and raises change notices for the computed
 * properties. Two DynamicData pipelines built in the constructor feed Rows and Groups. At most one
 * command runs at a time, tracked by operation, and any navigation cancels it.
 */
namespace Evrizo.Ade;

using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using DynamicData;
using Evrizo.Shared.Ade;
using ReactiveUI;
using ProviderFunc =
    System.Func<
        Evrizo.Shared.Ade.AdeCommand,
        System.Threading.CancellationToken,
        System.Threading.Tasks.Task<Evrizo.Shared.Ade.CommandReply>
    >;

public sealed class ProviderSettingsViewModel : ReactiveUI.ReactiveObject, IDisposable
{
    private readonly ProviderFunc send;
    /// <summary>
    /// Rows for the open connection only, rebuilt by NotifyView; empty when no connection is open.
    /// </summary>
    private readonly SourceList<ModelItem> models = new();
    /// <summary>
    /// One CatalogItem per kind in catalog, rebuilt by CatalogChanged.
    /// </summary>
    private readonly SourceList<CatalogItem> entries = new();
    private readonly CompositeDisposable bindings = new();
    private readonly bool isolated;
    /// <summary>
    /// Stays empty until LoadCatalogAsync succeeds, so IsLogin, Edit and Found see no kinds before
    /// then.
    /// </summary>
    private ProviderKind[] catalog = Array.Empty<ProviderKind>();
    private ProviderState state = new();
    /// <summary>
    /// The cached task is shared by concurrent LoadCatalogAsync calls; clearing it makes pending
    /// calls drop their results.
    /// </summary>
    private Task<CommandReply>? catalogRequest;
    private Task<CommandReply>? discoveryRequest;
    private bool searching;
    private string query = "";
    private string search = "";
    /// <summary>
    /// Id of the open connection; null while the catalog or a form for a new connection is shown.
    /// </summary>
    private string? selected;
    private string message = "";
    private string catalogError = "";
    public string NewModel { get; set; } = "";
    private bool onlyMarked;
    private bool confirm;
    private bool canSaveUnchecked;
    /// <summary>
    /// Source of the running command, null when idle; RunAsync and Cancel compare it by reference
    /// to tell whether a reply is still wanted.
    /// </summary>
    private CancellationTokenSource? operation;

    public ProviderSettingsViewModel(ProviderFunc send, bool isolated = false)
    {
        this.send = send;
        this.isolated = isolated;
        // WhenAnyValue emits a new predicate whenever Query or OnlyMarked changes, so Filter
        // re-tests every row; for example, Query "  gpt " keeps rows whose id or label contains
        // "gpt".
        bindings.Add(
            models
                .Connect()
                .Filter(
                    this.WhenAnyValue(vm => vm.Query, vm => vm.OnlyMarked,
                        (term, marked) => ModelFilter(term.Trim(), marked)
                    )
                )
                .Bind(out var rows)
                .Subscribe()
        );
        Rows = rows;
        // Groups are keyed by the (Order, Label) pair from Category and sorted by Order, so
        // sign-in comes first, then cloud, local and custom.
        bindings.Add(
            entries
                .Connect()
                .Filter(
                    this.WhenAnyValue(
                        vm => vm.Search,
                        term => CatalogFilter(term.Trim())
                    )
                )
                .GroupWithImmutableState(
                    item => Category(item.Kind.Kind)
                )
                .Transform(
                    group => new CatalogGroup(
                        group.Key.Label,
                        group.Items.ToArray()
                    )
                    {
                        Order = group.Key.Order
                    }
                )
                .Sort(
                    System.Collections.Generic.Comparer<CatalogGroup>
                        .Create(
                            (left, right) =>
                                left.Order.CompareTo(right.Order)
                        )
                )
                .Bind(out var groups)
                .Subscribe()
        );
        Groups = groups;
    }

    /// <summary>
    /// An empty term matches every row, because string.Contains with an empty string returns true;
    /// with marked false the mark test passes for every row.
    /// </summary>
    private static Func<ModelItem, bool> ModelFilter(
        string term,
        bool marked
    ) =>
        row => (!marked || row.Model.Marked) &&
            Matches(term, row.Model.Id, row.Model.Label);
    private static Func<CatalogItem, bool> CatalogFilter(string term) =>
        item => Matches(term, item.Label, item.Kind.Preset);

    /// <summary>
    /// Invalidating first makes any pending catalog load return early, and cancelling stops the
    /// command before the lists the pipelines read are disposed.
    /// </summary>
    public void Dispose()
    {
        InvalidateCatalog();
        Cancel();
        bindings.Dispose();
        entries.Dispose();
        models.Dispose();
    }

    public bool Searching
    {
        get => searching;
        private set => this.RaiseAndSetIfChanged(ref searching, value);
    }
    public ProviderAccessForm? Form { get; private set; }
    /// <summary>
    /// Looked up in state on every read, so it follows each Apply.
    /// </summary>
    public ProviderConnection? Current =>
        state.Find(selected);
    /// <summary>
    /// The Show flags are exclusive: a form wins, then an open connection, otherwise the catalog.
    /// </summary>
    public bool ShowAccess =>
        Form != null;
    public bool ShowModels =>
        !ShowAccess && Current != null;
    public bool ShowCatalog =>
        !ShowAccess && !ShowModels;
    public bool Busy => operation != null;
    public bool Confirm
    {
        get => confirm;
        set => this.RaiseAndSetIfChanged(ref confirm, value);
    }
    /// <summary>
    /// VerifyLabel is raised as well because it reads Retry while this is true.
    /// </summary>
    public bool CanSaveUnchecked
    {
        get => canSaveUnchecked;
        private set
        {
            this.RaiseAndSetIfChanged(ref canSaveUnchecked, value);
            this.RaisePropertyChanged(nameof(VerifyLabel));
        }
    }
    public string Message
    {
        get => message;
        private set => this.RaiseAndSetIfChanged(ref message, value);
    }
    public string CatalogError
    {
        get => catalogError;
        private set => this.RaiseAndSetIfChanged(ref catalogError, value);
    }
    /// <summary>
    /// Found is raised as well because it is empty whenever Search is not.
    /// </summary>
    public string Search
    {
        get => search;
        set
        {
            this.RaiseAndSetIfChanged(ref search, value ?? "");
            this.RaisePropertyChanged(nameof(Found));
        }
    }
    public string Query
    {
        get => query;
        set => this.RaiseAndSetIfChanged(ref query, value ?? "");
    }
    public bool OnlyMarked
    {
        get => onlyMarked;
        set => this.RaiseAndSetIfChanged(ref onlyMarked, value);
    }
    public ReadOnlyObservableCollection<ModelItem> Rows { get; }
    public ConnectionItem[] Connections =>
        state.Connections
            .Select(c => new ConnectionItem(c, c.Id == selected))
            .ToArray();
    /// <summary>
    /// Discovered kinds (Found set) with no connection for their preset, listed only while the
    /// search box is empty.
    /// </summary>
    public ProviderKind[] Found =>
        Search.Length == 0
            ? catalog
                .Where(k => k.Found != null && !HasConnection(k.Preset))
                .ToArray()
            : [];
    public ReadOnlyObservableCollection<CatalogGroup> Groups { get; }
    private bool HasConnection(string preset) =>
        state.Connections.Any(c => c.Access.Preset == preset);
    private static bool Matches(string term, string id, string label) =>
        id.Contains(term, StringComparison.OrdinalIgnoreCase) ||
        label.Contains(term, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A connected preset gets a check-mark prefix, e.g. "openai" becomes "✓ openai"; the custom
    /// kind always gets one fixed label.
    /// </summary>
    private CatalogItem CatalogEntry(ProviderKind kind) =>
        new(
            kind,
            kind.Kind == "custom"
                ? AdeText.Get("CustomOpenAICompatibleEndpoint")
                : (HasConnection(kind.Preset) ? "✓ " : "") + kind.Preset
        );
    /// <summary>
    /// Any kind other than the three named ones falls into the cloud group, order 1.
    /// </summary>
    private static (int Order, string Label) Category(string kind) =>
        kind switch
        {
            "login" => (0, AdeText.Get("AccountSignIn")),
            "local" => (2, AdeText.Get("Local")),
            "custom" => (3, AdeText.Get("CustomEndpointGroup")),
            _ => (1, AdeText.Get("Cloud"))
        };
    public string Title =>
        Current?.Access.Name ?? "";
    public string StepLabel =>
        ShowCatalog
            ? AdeText.Get("ProviderStep")
            : AdeText.Get("CompletedProviderStep");
    public string AccessStep =>
        ShowModels
            ? AdeText.Get("CompletedAccessStep")
            : AdeText.Get("AccessStep");
    /// <summary>
    /// Takes the form's kind first, else the catalog kind with the open connection's preset; false
    /// when neither is found.
    /// </summary>
    public bool IsLogin =>
        (
            Form?.Kind ??
            catalog.FirstOrDefault(k =>
                k.Preset == Current?.Access.Preset
            )
        )?.Kind is "login";
    public string VerifyLabel =>
        CanSaveUnchecked
            ? AdeText.Get("Retry")
            : IsLogin
                ? AdeText.Get("SignInWithChatGPT")
                : AdeText.Get("VerifyAndConnect");
    public bool OfferEdit =>
        !IsLogin || Current?.Status != "ok";
    public string DisconnectLabel =>
        IsLogin
            ? AdeText.Get("SignOut")
            : AdeText.Get("Disconnect");
    /// <summary>
    /// Checks run in order: sign-in, then environment key, then a stored key slot, then the plain
    /// text.
    /// </summary>
    public string ConfirmText =>
        IsLogin
            ? AdeText.Get("SignOutConfirmation")
            : Current?.Access.UseEnvironment == true
                ? AdeText.Get("DisconnectEnvironmentConfirmation")
                : Current?.KeySlot != null
                    ? AdeText.Get("DisconnectDeleteKeyConfirmation")
                    : AdeText.Get("DisconnectConfirmation");
    public string EditLabel =>
        Current is { Status: "ok", Access.Preset: "custom" }
            ? AdeText.Get("EditConnection")
            : Current is { Status: "ok", Access.Address: not null }
                ? AdeText.Get("EditAddress")
                : AdeText.Get(Current?.Status == "ok" ? "ReplaceKey" : "Fix");
    public bool AccessOk =>
        Current?.Status == "ok";
    public bool AccessRejected =>
        Current?.Status == "error";
    public bool AccessUnverified =>
        Current?.Status == "unverified";
    public string? AccessAddress =>
        AccessOk ? Current?.Access.Address : null;
    public bool ShowQuota =>
        AccessOk && Current?.Access.Preset == "openai";
    public bool ShowPlanUsage =>
        AccessOk && Current?.Access.Preset == "codex";
    /// <summary>
    /// With both counts reported the parts are joined by "; " after one prefix; with neither a
    /// single notice is shown.
    /// </summary>
    public string QuotaSummary
    {
        get
        {
            var quota = Current?.Quota;
            var parts = new List<string>();
            if (quota?.Requests is { } requests)
                parts.Add(
                    AdeText.Format(
                        "RequestQuota",
                        requests.Used,
                        requests.Limit
                    )
                );
            if (quota?.Tokens is { } tokens)
                parts.Add(
                    AdeText.Format(
                        "TokenQuota",
                        tokens.Used,
                        tokens.Limit
                    )
                );
            return parts.Count == 0
                ? AdeText.Get("TheProviderDidNotReportRequest")
                : AdeText.Get("UsageAtRefresh") +
                    string.Join("; ", parts);
        }
    }
    /// <summary>
    /// The "ok" arms are tried in order; Current is non-null in the environment arm because its
    /// Status matched. A null EnvironmentKey leaves only the prefix.
    /// </summary>
    public string AccessStatus =>
        Current?.Status switch
        {
            "error" => AdeText.Get(
                IsLogin
                    ? "SignInRejectedByProvider"
                    : "KeyRejectedByProvider"
            ),
            "unverified" => AdeText.Get("Unverified"),
            "ok" when IsLogin => AdeText.Get("SignedInToChatGPT"),
            "ok" when AccessAddress != null =>
                AdeText.Get("ServerIsResponding"),
            "ok" when Current!.Access.UseEnvironment =>
                AdeText.Get("KeyFromEnvironment") +
                    catalog
                        .FirstOrDefault(k =>
                            k.Preset == Current.Access.Preset
                        )?.EnvironmentKey,
            "ok" => AdeText.Get("KeySaved"),
            _ => ""
        };
    /// <summary>
    /// Prefers the connection's own count; otherwise counts listed models that are not manual or
    /// missing, but only when status is ok or some model is not manual. Example: an "error"
    /// connection with only manual models gives null, meaning the list was never retrieved.
    /// </summary>
    private int? ListedCount =>
        Current is not { } connection
            ? null
            : connection.ListedCount ??
                (connection.Status == "ok" ||
                    connection.Models.Any(m => !m.Manual)
                        ? connection.Models.Count(m =>
                            !m.Manual && !m.Missing
                        )
                        : null);
    /// <summary>
    /// With no connection the nullable comparison yields false; with an empty model list and
    /// ListedCount null this is true.
    /// </summary>
    public bool NoMarks =>
        ListedCount != 0 &&
            Current?.Models.All(m => !m.Marked) == true;
    public string CountLabel =>
        Current is { } connection &&
            ListedCount is > 0
            ? AdeText.Format(
                "SelectedOfTotal",
                connection.Models.Count(m => m.Marked),
                connection.Models.Length
            )
            : ListedCount == null && Current is { Models.Length: not 0 }
                ? AdeText.Get("ListNotRetrieved")
                : "";
    public string ListHint =>
        ListedCount == 0
            ? AdeText.Get("EmptyModelListHint")
            : Current?.Models.Length == 0
                ? AdeText.Get("NoModelListHint")
                : "";
    private static string Received =>
        AdeText.Get("ModelListReceived");
    /// <summary>
    /// An empty list leaves the message blank because ListHint explains that case.
    /// </summary>
    private void ListReceived() =>
        Message = ListedCount == 0 ? "" : Received;

    /// <summary>
    /// Any pending LoadCatalogAsync then fails its reference checks and returns without changing
    /// catalog or Searching.
    /// </summary>
    public void InvalidateCatalog()
    {
        catalogRequest = discoveryRequest = null;
        Searching = false;
    }

    /// <summary>
    /// Fetches the catalog, then a discovery probe, and merges probed kinds into it by preset. A
    /// failed catalog fetch clears the cache so the next call retries.
    /// </summary>
    public async Task LoadCatalogAsync()
    {
        CatalogError = "";
        var request = catalogRequest ??=
            send(new("", "provider-catalog"), CancellationToken.None);
        var result = await request;
        // The cache was invalidated or replaced during the await, so this result is stale.
        if (!ReferenceEquals(request, catalogRequest)) return;
        if (result.Error is { } error)
        {
            catalogRequest = null;
            CatalogError = error;
            return;
        }
        // A set discoveryRequest means another call already reached discovery for this request.
        if (result.Catalog is not { } kinds ||
            discoveryRequest != null)
            return;
        catalog = kinds;
        if (result.Connections is { } synced)
            Apply(synced);
        // The catalog is published before discovery so the view can show it while Searching is
        // true.
        Searching = true;
        NotifyView();
        var probe = discoveryRequest =
            send(new("", "provider-discover"), CancellationToken.None);
        var found = await probe;
        if (!ReferenceEquals(probe, discoveryRequest) ||
            !ReferenceEquals(request, catalogRequest))
            return;
        Searching = false;
        // A discovery error clears both cached tasks, so the next load starts over.
        if (found.Error != null)
        {
            InvalidateCatalog();
            CatalogError = found.Error;
            return;
        }
        if (found.Catalog is not { } probed)
            return;
        // ToDictionary throws ArgumentException if the probe lists a preset twice. Probed presets
        // missing from kinds are dropped, and kinds the probe omitted stay as they were.
        var byPreset = probed.ToDictionary(k => k.Preset);
        catalog = kinds
            .Select(kind =>
                byPreset.GetValueOrDefault(kind.Preset, kind)
            )
            .ToArray();
        CatalogChanged();
    }

    /// <summary>
    /// Accepts a newer revision, or the same revision only when the connection count differs.
    /// Example: held revision 5 with 3 connections; an incoming 5 with 3 is ignored, 5 with 4 is
    /// applied, 4 is ignored.
    /// </summary>
    public void Apply(ProviderState value)
    {
        if (value.Revision < state.Revision ||
            value.Revision == state.Revision &&
                state.Connections.Length == value.Connections.Length)
            return;
        state = value;
        // Drops the "list received" notice once the new state shows an empty list.
        if (Message == Received && ListedCount == 0)
            Message = "";
        // The open connection disappeared, so the view returns to the catalog.
        if (selected != null && Current == null)
            Navigate(null);
        else
            NotifyView();
    }

    public void Catalog() =>
        Navigate(null);
    public void Open(string id) =>
        Navigate(id);
    /// <summary>
    /// From a form this returns to the connection being edited, or to the catalog for a new one;
    /// with no form it goes to the catalog.
    /// </summary>
    public void Back() =>
        Navigate(Form?.Connection);

    /// <summary>
    /// A non-custom preset that already has a connection opens that connection; custom kinds always
    /// get a fresh form.
    /// </summary>
    public void Pick(ProviderKind kind)
    {
        if (kind.Kind != "custom" &&
            state.Connections.FirstOrDefault(c =>
                c.Access.Preset == kind.Preset
            ) is { } existing)
        {
            Open(existing.Id);
            return;
        }
        Navigate(null, new ProviderAccessForm(kind, null, isolated));
    }

    /// <summary>
    /// Does nothing when no connection is open or the catalog has no kind for its preset, e.g.
    /// before the catalog has loaded.
    /// </summary>
    public void Edit()
    {
        if (Current is not { } connection ||
            catalog.FirstOrDefault(k =>
                k.Preset == connection.Access.Preset
            ) is not { } kind)
            return;
        Navigate(
            connection.Id,
            new ProviderAccessForm(
                kind,
                connection,
                isolated
            )
        );
    }

    /// <summary>
    /// Submits at once when the form needs no parameter or already has one; if Pick opened an
    /// existing connection, Form is null and nothing is sent.
    /// </summary>
    public async Task QuickAsync(ProviderKind kind)
    {
        Pick(kind);
        if (Form is { } form &&
            (!form.HasParameter || form.Parameter.Length > 0))
            await SubmitAsync("provider-check");
    }

    /// <summary>
    /// Cancelling first drops any reply to the previous screen. The old form's secret is blanked
    /// before the form is let go, and every transient input is reset.
    /// </summary>
    private void Navigate(
        string? connection,
        ProviderAccessForm? form = null
    )
    {
        Cancel();
        if (Form != null)
            Form.Secret = "";
        selected = connection;
        Form = form;
        Confirm = CanSaveUnchecked = false;
        Message = NewModel = Search = Query = "";
        OnlyMarked = false;
        NotifyView();
    }

    /// <summary>
    /// The message is cleared only when something was running; Busy is raised either way.
    /// </summary>
    public void Cancel()
    {
        if (operation != null)
        {
            operation.Cancel();
            Message = "";
        }
        operation = null;
        this.RaisePropertyChanged(nameof(Busy));
    }

    public Task VerifyAsync() =>
        SubmitAsync(
            Form?.Login == true ? "provider-login" : "provider-check"
        );
    public Task SaveUncheckedAsync() =>
        SubmitAsync("provider-save");

    /// <summary>
    /// A blank or whitespace secret is sent as null.
    /// </summary>
    private Task SubmitAsync(string action)
    {
        if (Form is not { } target)
            return Task.CompletedTask;
        return RunAsync(
            new AdeCommand("", action)
            {
                Connection = target.Connection,
                AccessVersion = target.Version,
                Access = target.Read(),
                Secret =
                    string.IsNullOrWhiteSpace(target.Secret)
                        ? null
                        : target.Secret,
            },
            reply =>
            {
                if (reply.Id is { } id)
                {
                    // Open runs Navigate, which cancels this finishing operation and clears
                    // Message, so ListReceived must follow it.
                    Open(id);
                    if (action != "provider-save")
                        ListReceived();
                }
            }
        );
    }

    public Task RefreshAsync() =>
        RunAsync(
            Command("provider-refresh"),
            _ => ListReceived()
        );

    /// <summary>
    /// After a successful drop the callback shows the catalog, which is then reloaded so connected
    /// marks and Found reflect the removal; after a failure the view stays put and nothing reloads.
    /// </summary>
    public async Task DisconnectAsync()
    {
        await RunAsync(Command("provider-drop"), _ => Catalog());
        if (ShowCatalog)
        {
            InvalidateCatalog();
            await LoadCatalogAsync();
        }
    }

    /// <summary>
    /// NewModel raises no notice itself, so the callback raises it after clearing.
    /// </summary>
    public Task AddAsync()
    {
        return RunAsync(
            Command("provider-add-model") with { Text = NewModel },
            _ =>
            {
                NewModel = "";
                this.RaisePropertyChanged(nameof(NewModel));
            }
        );
    }

    /// <summary>
    /// Marked is always sent as the inverse of the row's current mark, whatever the action.
    /// </summary>
    public Task ModelAsync(
        ModelItem row,
        string action,
        int? context = null
    ) =>
        RunAsync(
            Command(action) with
            {
                Connection = row.Connection,
                Text = row.Model.Id,
                Marked = !row.Model.Marked,
                Context = context
            },
            _ => { }
        );

    /// <summary>
    /// Empty text clears the context to null; text that is not an integer or is below 1, e.g. "0",
    /// only sets an error message. Nothing is sent when the value is unchanged.
    /// </summary>
    public Task ContextAsync(ModelItem row, string text)
    {
        int? context = null;
        if (!string.IsNullOrEmpty(text))
        {
            if (!int.TryParse(text, out var value) || value < 1)
            {
                Message = AdeText.Get("ContextSizeMustBeAPositive");
                return Task.CompletedTask;
            }
            context = value;
        }
        return row.Model.Context == context
            ? Task.CompletedTask
            : ModelAsync(row, "provider-context", context);
    }

    /// <summary>
    /// Targets the open connection with its current access version.
    /// </summary>
    private AdeCommand Command(string action) =>
        new(
            "",
            action
        )
        {
            Connection = selected,
            AccessVersion = Current?.AccessVersion
        };

    /// <summary>
    /// Ignores the call while another command runs. Sets a progress message for login, check and
    /// refresh; applies any returned state before calling success.
    /// </summary>
    private async Task RunAsync(
        AdeCommand command,
        Action<CommandReply> success
    )
    {
        if (Busy)
            return;
        using var source = new CancellationTokenSource();
        operation = source;
        this.RaisePropertyChanged(nameof(Busy));
        CanSaveUnchecked = false;
        Message =
            command.Action switch
            {
                "provider-login" =>
                    AdeText.Get("WaitingForBrowserSignIn"),
                "provider-check" or "provider-refresh" =>
                    AdeText.Get(
                        "CheckingAccessAndFetchingTheModel"
                    ),
                _ => ""
            };
        try
        {
            var reply = await send(command, source.Token);
            // Navigation or Cancel replaced or cleared operation meanwhile, so this reply is
            // dropped.
            if (!ReferenceEquals(operation, source))
                return;
            if (reply.Error is { } error)
            {
                // Offering to save without checking needs an open non-login form and a reply that
                // reports an Outcome.
                CanSaveUnchecked =
                    ShowAccess && !IsLogin &&
                        reply.Outcome != null;
                Message =
                    command.Action == "provider-refresh"
                        ? AdeText.Get("RefreshFailed") +
                            error +
                            AdeText.Get("PreviousListHint")
                        : error;
                return;
            }
            Message = "";
            if (reply.Connections is { } synced)
                Apply(synced);
            success(reply);
        }
        catch (OperationCanceledException)
            when (source.IsCancellationRequested) { }
        finally
        {
            // Clears operation only if it is still this command's, so a newer command's state is
            // left alone.
            if (ReferenceEquals(
                    operation,
                    source
                ))
            {
                operation = null;
                this.RaisePropertyChanged(nameof(Busy));
            }
        }
    }
    /// <summary>
    /// Edits only when the contents differ by the item type's Equals, and does the clear and refill
    /// in one Edit so subscribers get a single change set.
    /// </summary>
    private static void Replace<T>(
        SourceList<T> source,
        IEnumerable<T> snapshot
    )
    {
        var items = snapshot.ToArray();
        if (!source.Items.SequenceEqual(items))
            source.Edit(list =>
            {
                list.Clear();
                list.AddRange(items);
            });
    }

    private void CatalogChanged()
    {
        this.RaisePropertyChanged(nameof(Found));
        Replace(
            entries,
            catalog.Select(CatalogEntry)
        );
    }

    /// <summary>
    /// A row is flagged when the state's default names this connection and model.
    /// </summary>
    private void NotifyView()
    {
        Replace(
            models,
            Current is { } connection
                ? connection.Models.Select(model =>
                    new ModelItem(
                        model,
                        connection.Id,
                        state.Default?.Connection == connection.Id &&
                            state.Default.Model == model.Id
                    )
                )
                : []
        );
        CatalogChanged();
        // Every listed property is computed on read, so each one is raised explicitly after a
        // change.
        foreach (string name in
            new[]
            {
                nameof(Form),
                nameof(Current),
                nameof(Connections),
                nameof(ShowAccess),
                nameof(ShowModels),
                nameof(ShowCatalog),
                nameof(Title),
                nameof(StepLabel),
                nameof(AccessStep),
                nameof(IsLogin),
                nameof(DisconnectLabel),
                nameof(ConfirmText),
                nameof(EditLabel),
                nameof(ListHint),
                nameof(AccessOk),
                nameof(AccessRejected),
                nameof(AccessUnverified),
                nameof(AccessAddress),
                nameof(AccessStatus),
                nameof(ShowQuota),
                nameof(ShowPlanUsage),
                nameof(QuotaSummary),
                nameof(VerifyLabel),
                nameof(OfferEdit),
                nameof(NoMarks),
                nameof(CountLabel),
                nameof(NewModel)
            })
            this.RaisePropertyChanged(name);
    }
}
