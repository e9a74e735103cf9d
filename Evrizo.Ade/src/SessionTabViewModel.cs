/*
 * Runs one agent session tab. Host snapshots arrive through Apply, and the transcript is then
 * paged in through "page" commands sent by ReadPage. Loaded rows are regrouped into round cards,
 * an activity row and pending-message cards for the view. Model and effort menus are rebuilt from
 * ProviderState, and failure and retry state is pushed onto each row. The request counter makes
 * any load that a newer load has overtaken drop its result, and revision with loadedCount lets
 * LoadAsync skip reading a window it already holds. RefreshAsync calls Apply before LoadAsync,
 * because loading reads the snapshot's count and revision.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using Evrizo.Shared.Ade;
using ReactiveUI;

namespace Evrizo.Ade;

// One agent session's transcript, composer, queue, question, and attachments.
public sealed class SessionTabViewModel : TabViewModel
{
    /// <summary>
    /// Both the size of each page request and the alignment used by JumpAsync, which rounds a row
    /// down to a multiple of it: row 137 opens the window at 100.
    /// </summary>
    public const int PageSize = 50;
    private readonly string project;
    private readonly Func<AdeCommand, Task<CommandReply>> send;
    private readonly SessionIndicators indicators;
    /// <summary>
    /// A pending Next wins over the current Choice, so menus and labels already show a model change
    /// that was requested but not yet applied.
    /// </summary>
    private ModelChoice? Choice => State?.Next ?? State?.Choice;

    // Frames decorate the text sent to the agent. The displayed draft stays
    // plain.
    public Func<string, string>? DecorateDraft { get; init; }
    // OpenProviders with no connection name opens the page; with one, the
    // detail for that provider.
    public Func<string, Task> OpenProviders { get; init; } = _ => Task.CompletedTask;
    /// <summary>
    /// True when nothing is chosen and the menu holds only its trailing providers entry, meaning no
    /// connection offers a marked model.
    /// </summary>
    public bool NeedsProvider => Choice is null && ModelItems.Length == 1;
    public ModelMenuItem[] ModelItems { get; private set; } =
        [new ModelMenuItem(AdeText.Get("ProvidersMenu"), null, false)];
    public ModelMenuItem[] EffortItems { get; private set; } = [];

    /// <summary>
    /// Finds the chosen connection, then the model with the chosen id inside it. Null when either
    /// is missing, which sends the labels to their fallbacks.
    /// </summary>
    private ProviderModel? CurrentModel
    {
        get
        {
            var connection = providers.Find(Choice?.Connection);
            return connection?.Models.FirstOrDefault(m => m.Id == Choice?.Model);
        }
    }

    public bool HasEffort => EffortItems.Length > 0;
    public string EffortLabel =>
        CurrentModel?.ResolveEffort(Choice?.Effort) ?? ModelChoice.DefaultEffortLabel;

    /// <summary>
    /// Gives, for example, "label · connection name", with the unavailable suffix when
    /// providers.Offers rejects the choice. Falls back to the choice's raw model and provider names
    /// when the provider state does not know them.
    /// </summary>
    public string ModelLabel
    {
        get
        {
            var choice = Choice;
            if (choice is null) return AdeText.Get("SelectAModel");
            var label = CurrentModel?.Label ?? choice.Model;
            var description = providers.Find(choice.Connection)?.Access.Name ?? choice.Provider;
            var status = providers.Offers(choice) ? "" : AdeText.Get("ModelUnavailableSuffix");
            return $"{label} · {description}{status}";
        }
    }
    internal Func<string, string?> AgentLogPath { get; init; } = _ => null;
    private readonly SentImageHistory imageHistory = new();
    /// <summary>
    /// The -1 values match no snapshot, so the first LoadAsync always reads a page.
    /// </summary>
    private long revision = -1;
    private int loadedCount = -1;
    private string draft = "";
    private string fault = "";
    // Hints use the same line as errors; hints additionally point to the fix.
    private bool requiresModel;

    public string Draft
    {
        get => draft;
        set => this.RaiseAndSetIfChanged(ref draft, value ?? "");
    }

    public string Fault
    {
        get => fault;
        private set => SetFault(value);
    }

    /// <summary>
    /// requiresModel is stored before the notifications fire, so listeners of ShowModelHint read
    /// the new value. Plain assignments through the Fault setter clear the hint.
    /// </summary>
    private void SetFault(string value, bool modelHint = false)
    {
        requiresModel = modelHint;
        // The setter raises a line that only names the word Fault, so the
        // hint's companion flag, which reads the same field, raises its own.
        this.RaiseAndSetIfChanged(ref fault, value, nameof(Fault));
        this.RaisePropertyChanged(nameof(ShowFault));
        this.RaisePropertyChanged(nameof(ShowModelHint));
    }
    public bool ShowModelHint => !OfferStart && requiresModel;
    /// <summary>
    /// A fault line is hidden while a host start is offered, while the model hint is showing, or
    /// when the snapshot names a failed connection, which UpdateRow reports on the failing row
    /// instead.
    /// </summary>
    public bool ShowFault => !OfferStart && Fault.Length > 0 && !ShowModelHint && State?.FailedConnection is null;
    public bool IsFeedEmpty => State is { Count: 0 } && !Indicator.IsRunning
        && outgoing.Count == 0 && Queue.Count == 0;
    private string connectionStatus = "";

    /// <summary>
    /// Older revisions are ignored. At an equal revision the new state is taken only when the
    /// current one has no connections and the new one has some: at revision 4, current 0 and new 2
    /// is applied, while current 2 is ignored. After that the menus, the effort items and every
    /// row's recovery state are rebuilt.
    /// </summary>
    public void UpdateProviders(ProviderState value)
    {
        if (value.Revision < providers.Revision
            || value.Revision == providers.Revision
                && (providers.Connections.Length > 0 || value.Connections.Length == 0)) return;
        providers = value;
        BuildModelMenu();
        NotifyChoice();
        foreach (var row in Rows) UpdateRow(row, row.Value);
    }
    private ProviderState providers = new();

    /// <summary>
    /// Adds a header for each connection that has marked models, followed by one entry per marked
    /// model. The list always ends with a providers entry whose null choice makes ChooseAsync open
    /// the providers page.
    /// </summary>
    private void BuildModelMenu()
    {
        var items = new List<ModelMenuItem>();
        foreach (var connection in providers.Connections.Where(c => c.Models.Any(m => m.Marked)))
        {
            items.Add(new ModelMenuItem(connection.Access.Name, null, true));
            items.AddRange(connection.Models.Where(m => m.Marked)
                .Select(m => new ModelMenuItem(m.Label, connection.Choice(m.Id), false)));
        }
        items.Add(new ModelMenuItem(AdeText.Get("ProvidersMenu"), null, false));
        ModelItems = items.ToArray();
        this.RaisePropertyChanged(nameof(ModelItems));
    }

    /// <summary>
    /// Effort entries exist only for a marked current model that has levels. The first entry clears
    /// Effort to the default, and one entry follows per level. The labels that depend on the choice
    /// are raised here as well.
    /// </summary>
    private void NotifyChoice()
    {
        var choice = Choice;
        ModelMenuItem[] items = [];
        if (choice is not null && CurrentModel is { Marked: true, EffortLevels: { Length: > 0 } levels })
        {
            var list = new List<ModelMenuItem>
            {
                new ModelMenuItem(ModelChoice.DefaultEffortLabel, choice with { Effort = null }, false)
            };
            list.AddRange(levels.Select(level => new ModelMenuItem(level, choice with { Effort = level }, false)));
            items = list.ToArray();
        }
        EffortItems = items;
        this.RaisePropertyChanged(nameof(EffortItems));
        this.RaisePropertyChanged(nameof(HasEffort));
        this.RaisePropertyChanged(nameof(EffortLabel));
        this.RaisePropertyChanged(nameof(ModelLabel));
        this.RaisePropertyChanged(nameof(NeedsProvider));
    }

    /// <summary>
    /// failedHere holds when the snapshot's failed row is this row. The row's own failed connection
    /// comes first, then the snapshot's. A repair counts only when the connection is "ok", its
    /// access version is newer than the version that failed, and the current choice is offered.
    /// </summary>
    private void UpdateRow(FeedRowViewModel row, FeedRow value)
    {
        row.Update(value, State?.Question);
        var failedHere = State?.FailedConnection is not null && State.FailedRow == row.Index;
        var connection = providers.Find(value.FailedConnection ?? (failedHere ? State?.FailedConnection : null));
        var repaired = failedHere && connection is not null && connection.Status == "ok"
            && connection.AccessVersion > State!.FailedVersion && providers.Offers(Choice);
        var provider = value.FailedProvider ?? connection?.Access.Name
            ?? (failedHere ? State?.Choice?.Provider : null);
        // A retry key appears only on a round-error row that is also the snapshot's failed row,
        // only while the session is idle with a RetryMessage, and after a connection failure only
        // once it is repaired.
        var retryKey = row.IsRoundError && State is { State: "idle", RetryMessage: { } retry }
            && State.FailedRow == row.Index && (!failedHere || repaired) ? retry.Key : null;
        row.SetRecovery(failedHere, failedHere && connection is not null && !repaired, repaired, provider, retryKey);
    }

    public string ConnectionStatus
    {
        get => connectionStatus;
        internal set
        {
            // Returning early keeps the dependent flags from being raised when nothing changed.
            if (connectionStatus == value) return;
            this.RaiseAndSetIfChanged(ref connectionStatus, value);
            this.RaisePropertyChanged(nameof(OfferStart));
            this.RaisePropertyChanged(nameof(ShowFault));
            this.RaisePropertyChanged(nameof(ShowModelHint));
        }
    }
    public bool OfferStart => ConnectionStatus.Length > 0;

    public ReactiveCommand<Unit, Unit> Submit { get; }
    public ReactiveCommand<Unit, Unit> Cancel { get; }
    public ReactiveCommand<string, Unit> Retry { get; }
    public ReactiveCommand<Unit, Unit> ProvidersPage { get; }
    public ReactiveCommand<Unit, Unit> Repair { get; }
    public ReactiveCommand<Unit, Unit> StartHost { get; }
    public ReactiveCommand<Unit, Unit> Previous { get; }
    public ReactiveCommand<Unit, Unit> JumpToEnd { get; }
    public ReactiveCommand<Unit, Unit> JumpToQuestion { get; }
    public ReactiveCommand<SessionTask, Unit> CancelBackground { get; }
    /// <summary>
    /// Builds a command that acts on a queued message by its key. Withdraw and SendNow both use it.
    /// </summary>
    private ReactiveCommand<PendingMessage, Unit> PendingAction(string action) =>
        ReactiveCommand.CreateFromTask<PendingMessage>(async local =>
            await Run(Command(action) with { Key = local.Key }));
    public ReactiveCommand<PendingMessage, Unit> SendNow { get; }
    public ReactiveCommand<PendingMessage, Unit> Withdraw { get; }

    public SessionTabViewModel(string project, string session,
        Func<AdeCommand, Task<CommandReply>> send, Action? start = null,
        SessionIndicators? indicators = null)
        : base(new TabKey("session", session), AdeText.Get("Session"))
    {
        this.project = project;
        this.indicators = indicators ?? new();
        this.send = send;
        StartHost = ReactiveCommand.Create(() => start?.Invoke());
        // Enabled when there is at least one attachment or the draft has non-whitespace text.
        Submit = ReactiveCommand.CreateFromTask(SendDraft, this.WhenAnyValue(
            x => x.Draft, x => x.Attachments.Count, (text, count) =>
            count > 0 || !string.IsNullOrWhiteSpace(text)));
        Cancel = ReactiveCommand.CreateFromTask(async () =>
            { await Run(Command("cancel")); }, this.WhenAnyValue(x => x.CanCancel));
        Retry = ReactiveCommand.CreateFromTask<string>(async key =>
            await Run(Command("retry") with { Key = key }));
        ProvidersPage = ReactiveCommand.CreateFromTask(() => OpenProviders(null));
        Repair = ReactiveCommand.CreateFromTask(() => OpenProviders(State?.FailedConnection));
        CancelBackground = ReactiveCommand.CreateFromTask<SessionTask>(async task =>
            await Run(Command("cancelBackground") with { Key = task.Id }));
        Withdraw = PendingAction("withdraw");
        SendNow = PendingAction("sendNow");
        // Asks for the page ending just before the first loaded row. MoveToPageAsync clamps a
        // negative offset to 0.
        Previous = ReactiveCommand.CreateFromTask(() => MoveToPageAsync(FirstPageIndex - PageSize));
        JumpToEnd = ReactiveCommand.CreateFromTask(JumpToEndAsync);
        JumpToQuestion = ReactiveCommand.CreateFromTask(async () =>
        {
            if (State?.Question is { } dialog) await JumpAsync(dialog.Row);
        });
    }

    internal Task<CommandReply> EditPendingAsync(string key, string text) =>
        Run(Command("editPending") with { Key = key, Text = text });

    public IEnumerable<object> DisplayRows => displayRows;
    private readonly ObservableCollection<object> displayRows = [];
    // A message this view sent that the host has not yet read back.
    private readonly List<PendingMessage> outgoing = [];

    // Detaching can leave an event already queued naming a row that is no
    // longer here; answering such a row fails on the host and says nothing.
    internal object? DisplayItem(int index) => DisplayRows.FirstOrDefault(item => item switch
    {
        FeedRowViewModel row => row.Index == index,
        RoundCalls round => round.Rows.Any(row => row.Index == index),
        _ => false
    });
    /// <summary>
    /// The loaded window in index order. displayRows is derived from it, together with the queue
    /// and outgoing.
    /// </summary>
    public ObservableCollection<FeedRowViewModel> Rows { get; } = [];
    public ObservableCollection<PendingMessage> Queue { get; } = [];
    public ObservableCollection<DraftAttachment> Attachments { get; } = [];
    public bool FollowsTail { get; set; } = true;
    internal void AttachmentError(Exception error) => Fault = error.Message;

    /// <summary>
    /// Before any read, an image is checked as size 1 so that only the count limit applies to it,
    /// and images are then limited to 1 byte through 32 MiB. After preparation the real length is
    /// checked again. Exceptions go to the caller, and success clears Fault.
    /// </summary>
    internal async Task AddFileAsync(string name, Stream stream)
    {
        var mime = AttachmentFormats.MimeFor(name);
        var isImage = mime.StartsWith("image/", StringComparison.Ordinal);
        var size = stream.Length;
        // A length that does not fit does not work on 32-bit hosts either,
        // and rejecting it wants a message rather than an exception.
        Check(isImage ? 1 : size);
        if (isImage && size is <= 0 or > 32L * 1024 * 1024)
            throw new ArgumentException(AdeText.Get("ChooseAnImageUpTo32"));
        // The image bound guarantees that an image's length fits in int for this cast.
        var data = new byte[(int)size];
        await stream.ReadExactlyAsync(data);
        if (isImage) data = await Task.Run(() => DraftImage.Prepare(data, mime));
        Check(data.Length);
        Attachments.Add(new(name, data));
        Fault = "";

        // The existing total is summed as long, so many large attachments cannot overflow it.
        void Check(long size) => AttachmentFormats.Check(Attachments.Count,
            Attachments.Sum(f => (long)f.Data.Length), size);
    }
    // Host state can change between observing it and requesting a load.
    private DateTimeOffset observedStepUtc;
    /// <summary>
    /// Each ReadPage increments this value. Awaited results are dropped when it has moved on, which
    /// means a newer load has started.
    /// </summary>
    private int request;
    /// <summary>
    /// Holds a jump made before the first snapshot, and LoadAsync runs it first.
    /// </summary>
    private int? pendingJump;
    public SessionView? State { get; private set; }
    public bool HasPendingModel => State?.Next is not null;
    /// <summary>
    /// At least two decimals and up to four: 1.5 gives "$1.50" and 2.125 gives "$2.125".
    /// </summary>
    public string CostLabel => State?.Cost is { } cost ? $"${cost:0.00##}" : "";
    // Offset is the loaded window start.
    public int Offset { get; private set; }
    /// <summary>
    /// Falls back to Offset when nothing is loaded yet.
    /// </summary>
    private int FirstPageIndex => Rows.Count > 0 ? Rows[0].Index : Offset;
    /// <summary>
    /// With a Count of 130 this is 80, and with 30 it is 0.
    /// </summary>
    private int TailOffset => Math.Max(0, (State?.Count ?? 0) - PageSize);
    public bool HasPrevious => FirstPageIndex > 0;
    /// <summary>
    /// False while there is no snapshot, since the comparison with a null count is false.
    /// </summary>
    public bool HasNext => Offset + PageSize < State?.Count;
    // True when the current viewport is not at the bottom (including while a
    // fully loaded transcript still has rows above the fold).
    public bool ShowJumpToEnd => HasNext || viewportAboveBottom;
    private bool viewportAboveBottom;

    // A row a link asked to reveal, kept through the load so the model that
    // scrolls after it is ready can find it; null otherwise.
    public int? RevealRow { get; private set; }
    public bool HasQuestion => State?.Question is not null;
    internal void SetViewportAboveBottom(bool above)
    {
        if (viewportAboveBottom == above) return;
        viewportAboveBottom = above;
        this.RaisePropertyChanged(nameof(ShowJumpToEnd));
    }
    public event Action<int>? ScrollRequested;

    /// <summary>
    /// An identical instance, or one that differs only in Pending or BackgroundTasks while matching
    /// item by item, is ignored. The baseline copies those two collections in so that the record
    /// comparison covers every other member, and the collections are then compared as sequences.
    /// </summary>
    public void Apply(SessionView view)
    {
        var old = State;
        if (old is not null && !ReferenceEquals(old, view))
        {
            var baseline = old with
            {
                Pending = view.Pending,
                BackgroundTasks = view.BackgroundTasks
            };
            if (baseline == view
                && old.BackgroundTasks.SequenceEqual(view.BackgroundTasks)
                && old.Pending.SequenceEqual(view.Pending))
                return;
        }
        var oldChoice = Choice;
        // The time is refreshed only when the feed revision or the run state changes. It serves as
        // the activity row's start when the snapshot has no LastStepUtc.
        if (State?.FeedRevision != view.FeedRevision || State?.State != view.State)
            observedStepUtc = DateTimeOffset.UtcNow;
        State = view;
        Title = view.Title;
        if (Choice != oldChoice) NotifyChoice();
        // Each applied view replaces Fault with its own Error, which clears earlier command errors
        // and the model hint.
        Fault = view.Error ?? "";
        CollectionItems.Update(Queue, view.Pending);
        outgoing.RemoveAll(local => Queue.Any(item => item.Key == local.Key));
        UpdateDisplayRows();
        // Recovery and retry state are derived from the snapshot's failure fields, so every loaded
        // row is refreshed.
        foreach (var row in Rows) UpdateRow(row, row.Value);
        this.RaisePropertyChanged(nameof(State));
        this.RaisePropertyChanged(nameof(Indicator));
        this.RaisePropertyChanged(nameof(AccessibleName));
        this.RaisePropertyChanged(nameof(Tip));
        this.RaisePropertyChanged(nameof(CostLabel));
        this.RaisePropertyChanged(nameof(HasQuestion));
        this.RaisePropertyChanged(nameof(HasPendingModel));
        this.RaisePropertyChanged(nameof(CanCancel));
        this.RaisePropertyChanged(nameof(PrimarySend));
        this.RaisePropertyChanged(nameof(HasNext));
        this.RaisePropertyChanged(nameof(ShowJumpToEnd));
        this.RaisePropertyChanged(nameof(IsFeedEmpty));
    }

    public override SessionIndicator Indicator => indicators.For(State);

    public async Task ChooseAsync(ModelMenuItem item)
    {
        if (item.Header) return;
        if (item.Choice is null) await OpenProviders(null);
        else await Run(Command("model") with { Choice = item.Choice });
    }

    public async Task RefreshAsync(SessionView view, long version)
    {
        Apply(view);
        await LoadAsync();
    }

    // A reconnect starts a new Host at revision zero. Resuming the current
    // process means reloading even when its new measures coincide.
    internal void Reconnected() => revision = -1;

    /// <summary>
    /// A deferred jump replaces a normal load. Otherwise the window is read again only when the
    /// revision or the count moved, and when following the tail the window first moves to the tail
    /// and then scrolls to the last row.
    /// </summary>
    internal async Task LoadAsync()
    {
        var view = State;
        if (view is null) return;
        if (pendingJump is { } jump)
        {
            pendingJump = null;
            await JumpAsync(jump);
            return;
        }
        if (revision == view.FeedRevision && loadedCount == view.Count) return;
        if (FollowsTail) Offset = TailOffset;
        if (await ReadPage() && FollowsTail && Rows.Count > 0)
            ScrollRequested?.Invoke(Rows[^1].Index);
    }

    public async Task JumpAsync(int row)
    {
        // RevealRow is set even when the jump is deferred, so the row is still named once it runs.
        RevealRow = row;
        // Without a snapshot the count cannot bound the target; this runs when
        // the first report lands.
        if (State is null) { pendingJump = row; return; }
        FollowsTail = false;
        // Row 137 with a page size of 50 opens the window at 100.
        Offset = Math.Max(0, row / PageSize * PageSize);
        // Reveal once the owning page is on screen; scrolling before that would
        // see the previous page's extent and leave the row just below the fold.
        if (await ReadPage()) ScrollRequested?.Invoke(row);
    }

    /// <summary>
    /// Clears any jump, and does nothing when the feed is known to be empty. When the tail window
    /// is already loaded through the final row, it only scrolls to that row.
    /// </summary>
    private Task JumpToEndAsync()
    {
        pendingJump = null;
        RevealRow = null;
        FollowsTail = true;
        if (State is null || Rows.Count == 0 && State.Count == 0) return Task.CompletedTask;
        // Scrolling alone cannot pass a load still in flight, and the tail it
        // describes may already hold rows this view has never read.
        if (Offset == TailOffset && Rows.Count > 0
            && Rows[^1].Index + 1 == State?.Count)
        {
            ScrollRequested?.Invoke(Rows[^1].Index);
            return Task.CompletedTask;
        }
        return MoveToPageAsync(TailOffset);
    }

    /// <summary>
    /// Clamps to the range 0 through TailOffset: with a Count of 130, an offset of -20 becomes 0
    /// and 200 becomes 80. Following resumes only when the page reached is the tail.
    /// </summary>
    private async Task MoveToPageAsync(int offset)
    {
        Offset = Math.Clamp(offset, 0, TailOffset);
        var toEnd = Offset == TailOffset;
        FollowsTail = toEnd;
        if (!await ReadPage() || Rows.Count == 0) return;
        // An older observed report may have changed the flag.
        FollowsTail = toEnd;
        ScrollRequested?.Invoke(toEnd ? Rows[^1].Index : Rows[0].Index);
    }

    /// <summary>
    /// Revision and count are recorded before the request so that LoadAsync can later see the
    /// window as current. A missing reply resets revision so the next load tries again. The result
    /// is false when the read failed or was overtaken.
    /// </summary>
    private async Task<bool> ReadPage()
    {
        this.RaisePropertyChanged(nameof(HasPrevious));
        this.RaisePropertyChanged(nameof(HasNext));
        this.RaisePropertyChanged(nameof(ShowJumpToEnd));
        var generation = ++request;
        var view = State;
        revision = view?.FeedRevision ?? -1;
        loadedCount = view?.Count ?? 0;
        var reply = await send(Command("page") with { Offset = Offset, Limit = PageSize });
        if (generation != request) return false;
        if (reply.Rows is not { } page)
        {
            revision = -1;
            return false;
        }
        // A round's opening prompt and progress messages lie before this
        // start, where the card header cannot show them. Carry the round in
        // so any part of it can reopen after scrolling.
        if (Offset > 0 && page.TakeWhile(row => row.Kind is not ("user" or "model"))
            .Any(row => row.Kind == "end"))
        {
            page = await IncludeRoundStart(page, generation);
            if (generation != request) return false;
        }
        // The indicators read this page only when the snapshot still has the revision the page was
        // requested at.
        if (State is { } stateSnapshot && stateSnapshot.FeedRevision == revision
            && indicators.ReadTail(stateSnapshot, page))
        {
            this.RaisePropertyChanged(nameof(Indicator));
            this.RaisePropertyChanged(nameof(AccessibleName));
            this.RaisePropertyChanged(nameof(Tip));
        }
        var imageDirectory = Path.GetDirectoryName(AgentLogPath(State?.AgentId));
        if (imageDirectory is not null && page.Any(SentImageHistory.NeedsLookup))
        {
            await imageHistory.LoadAsync(imageDirectory, page);
            if (generation != request) return false;
        }
        // Rows whose index left the page are removed from the back so that removals do not shift
        // positions still to be checked. Missing rows are inserted at their page position, and
        // existing models are reused and updated.
        var existing = Rows.ToDictionary(r => r.Index);
        var keep = page.Select(r => r.Index).ToHashSet();
        for (var i = Rows.Count - 1; i >= 0; i--) if (!keep.Contains(Rows[i].Index)) Rows.RemoveAt(i);
        for (var i = 0; i < page.Length; i++)
        {
            var row = page[i];
            if (!existing.TryGetValue(row.Index, out var rowModel))
                Rows.Insert(i, rowModel = new FeedRowViewModel(row, AnswerAsync));
            UpdateRow(rowModel, row);
            rowModel.SetImages(imageDirectory, row.Images ?? imageHistory.Find(row.Key));
        }
        // The transcript row and its queue card are two views of one
        // message, so the message stops being new at that moment rather
        // than when a turn grouping has produced a user row.
        if (outgoing.Count > 0 && State?.AgentId is { } session)
        {
            // Both sides compare keys through PromptIdentity.ForKey for this agent, as
            // UpdateDisplayRows does.
            var echoes = page.Where(row => row.Kind == "user").Select(row => row.Key).ToHashSet();
            outgoing.RemoveAll(local => echoes.Contains(PromptIdentity.ForKey(session, local.Key)));
        }
        UpdateDisplayRows();
        this.RaisePropertyChanged(nameof(HasPrevious));
        return true;
    }
    /// <summary>
    /// The activity row is added while running, but only when the feed is empty or the last loaded
    /// row is the feed's last. Pending cards appear only at the bottom of the feed: host-queued
    /// messages are marked true and local outgoing ones false.
    /// </summary>
    private void UpdateDisplayRows()
    {
        var rows = RoundFeed.Group(Rows, displayRows.OfType<RoundCalls>());
        if (Indicator.IsRunning && (State is { Count: 0 }
            || Rows is [.., { Index: var last }] && last + 1 == State?.Count))
            rows.Add(WorkActivity.From(Rows, State?.LastStepUtc ?? observedStepUtc));
        if ((FollowsTail || !HasNext)
            && (Queue.Count > 0 || outgoing.Count > 0))
        {
            // Some agents draw the row we send as a second, separately
            // labelled item; a card then repeats what is already visible.
            var visibleKeys = Rows.Where(row => row.IsUser).Select(row => row.Value.Key).ToHashSet();
            bool Unechoed(PendingMessage item)
                => !item.AlreadyInFeed && (State?.AgentId is not { } session
                    || !visibleKeys.Contains(PromptIdentity.ForKey(session, item.Key)));
            rows.AddRange(Queue.Where(Unechoed)
                .Select(item => new PendingCard(item, true)));
            rows.AddRange(outgoing.Where(Unechoed)
                .Select(item => new PendingCard(item, false)));
        }
        CollectionItems.Update(displayRows, rows);
        this.RaisePropertyChanged(nameof(IsFeedEmpty));
    }
    // Carries a round in from a page that begins mid-round, without carrying
    // everything back to the round's first input.
    private async Task<FeedRow[]> IncludeRoundStart(FeedRow[] page, int generation)
    {
        var parts = new Stack<FeedRow[]>();
        parts.Push(page);
        var before = page[0].Index;
        while (before > 0)
        {
            var offset = Math.Max(0, before - PageSize);
            var reply = await send(Command("page") with { Offset = offset, Limit = before - offset });
            if (generation != request) break;
            if (reply.Rows is not { } part || part.Length == 0 ||
                part[^1].Index != before - 1) break;
            var boundary = Array.FindLastIndex(part, row => row.Kind is "user" or "end" or "model");
            var start = boundary < 0 ? 0 : boundary + (part[boundary].Kind == "end" ? 1 : 0);
            parts.Push(part[start..]);
            if (boundary >= 0) break;
            before = offset;
        }
        return parts.SelectMany(part => part).ToArray();
    }

    /// <summary>
    /// The draft is cleared and shown as an outgoing card before the host answers. Attachments are
    /// removed on acceptance, or when no error came back.
    /// </summary>
    private async Task SendDraft()
    {
        var text = Draft;
        var files = Attachments.ToArray();
        Draft = "";
        // The key ties the local card to the host queue entry and to its echo in the transcript.
        var local = new PendingMessage(Guid.NewGuid().ToString("N"), text)
        {
            Attachments = [.. files.Select(file => new QueuedAttachment(file.Name, ""))]
        };
        outgoing.Add(local);
        FollowsTail = true;
        UpdateDisplayRows();
        ScrollRequested?.Invoke(Rows.LastOrDefault()?.Index ?? 0);
        var decorated = DecorateDraft?.Invoke(text) ?? text;
        var sending = Run(Command("send") with { Text = decorated,
            Attachments = files, Key = local.Key });
        await JumpToEndAsync();
        var reply = await sending;
        if (reply.Accepted || reply.Error is null)
            foreach (var file in files) Attachments.Remove(file);
        // On a rejection the card is withdrawn, and the text comes back only if nothing new has
        // been typed in the meantime.
        if (!reply.Accepted && reply.Error is not null)
        {
            outgoing.Remove(local);
            UpdateDisplayRows();
            if (Draft.Length == 0) Draft = text;
        }
    }

    /// <summary>
    /// Every error reply becomes the fault line, carrying the host's model-required flag as the
    /// hint.
    /// </summary>
    private async Task<CommandReply> Run(AdeCommand command)
    {
        var reply = await send(command);
        if (reply.Error is { } error) SetFault(error, reply.RequiresModel);
        return reply;
    }

    public AdeCommand Command(string action) =>
        new(project, action) { Session = Key.Id };

    public bool CanCancel => State?.State is "running" or "requires_action";
    public bool PrimarySend => !HasQuestion;
    /// <summary>
    /// Answers only the question that is currently open. Any other id gets an empty reply without a
    /// request to the host.
    /// </summary>
    public Task<CommandReply> AnswerAsync(string option, string question) =>
        State?.Question?.Id == question
            ? Run(Command("answer") with { Text = option, Key = question })
            : Task.FromResult(new CommandReply());
}
