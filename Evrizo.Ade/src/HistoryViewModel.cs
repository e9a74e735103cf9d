/*
 * Drives the session history tab. Changing the query or the all-projects flag starts a search
 * through the injected loader after a 200 ms debounce, and Refresh starts one at once. Each reply
 * is diffed into a keyed cache whose connection turns sessions into rows, sorts them and binds
 * them to Results. A newer search cancels the one in flight, so only the latest reply updates
 * rows, selection and status. OpenSelected passes the selected row's session to the injected
 * opener, and Dispose cancels pending work and tears down the binding.
 */
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;

using DynamicData;
using DynamicData.Binding;

using Evrizo.Shared.Ade;

using ReactiveUI;

namespace Evrizo.Ade;

public sealed class HistoryViewModel : TabViewModel, IDisposable
{
    private readonly Func<string, bool, CancellationToken, Task<CommandReply>> load;
    private readonly Func<SavedSession, Task> open;
    /// <summary>
    /// Keyed by session Id, so EditDiff adds, replaces or removes entries by Id.
    /// </summary>
    private readonly SourceCache<SavedSession, string> sessions = new(session => session.Id);
    private readonly IDisposable binding;
    private bool disposed;
    /// <summary>
    /// Token source of the search in flight, cancelled whenever a newer search starts.
    /// </summary>
    private CancellationTokenSource? pending;
    private bool allProjects;
    private string query = "";
    private HistoryRow? selected;
    private string status = "";

    public HistoryViewModel(Func<string, bool, CancellationToken, Task<CommandReply>> load, Func<SavedSession, Task> open)
        : base(new TabKey("history", "history"), AdeText.Get("SessionHistory"))
    {
        this.load = load;
        this.open = open;
        this.binding = this.sessions.Connect()
            .Transform(session => new HistoryRow(session))
            .SortAndBind(out var results, Comparer<HistoryRow>.Create(CompareRows))
            .Subscribe();
        this.Results = results;
    }

    /// <summary>
    /// Unarchived sessions sort before archived ones (false before true), then newest activity
    /// first. Nullable.Compare ranks null lowest, so with the arguments swapped, undated sessions
    /// follow dated ones. An ordinal Id comparison settles ties, so the order is total.
    /// </summary>
    private static int CompareRows(HistoryRow left, HistoryRow right)
    {
        var archived = left.Session.Archived.CompareTo(right.Session.Archived);
        if (archived != 0)
        {
            return archived;
        }
        var date = Nullable.Compare(right.Session.LastActivityUtc, left.Session.LastActivityUtc);
        return date is 0 ? StringComparer.Ordinal.Compare(left.Session.Id, right.Session.Id) : date;
    }

    public bool AllProjects
    {
        get => this.allProjects;
        set
        {
            _ = this.RaiseAndSetIfChanged(ref this.allProjects, value);
            _ = this.Search(true);
        }
    }

    public string Query
    {
        get => this.query;
        set
        {
            _ = this.RaiseAndSetIfChanged(ref this.query, value);
            _ = this.Search(true);
        }
    }

    public HistoryRow? Selected
    {
        get => this.selected;
        set => _ = this.RaiseAndSetIfChanged(ref this.selected, value);
    }

    public ReadOnlyObservableCollection<HistoryRow> Results { get; }

    public string Status
    {
        get => this.status;
        private set => _ = this.RaiseAndSetIfChanged(ref this.status, value);
    }

    public Task Refresh() => this.Search(false);

    private async Task Search(bool debounce)
    {
        if (this.disposed)
        {
            return;
        }
        this.pending?.Cancel();
        using var current = new CancellationTokenSource();
        this.pending = current;
        // Debounced searches come from edits to the query or the flag and fall back to the first
        // row. Refresh tries to keep the current selection by Id.
        var selectedId = debounce ? null : this.Selected?.Session.Id;
        try
        {
            if (debounce)
            {
                await Task.Delay(200, current.Token);
            }
            var reply = await this.load(this.Query, this.AllProjects, current.Token);
            // Checked after the await because the loader may finish even though a newer search has
            // cancelled this one.
            if (current.IsCancellationRequested)
            {
                return;
            }
            this.sessions.EditDiff(reply.History ?? [], EqualityComparer<SavedSession>.Default);
            this.Selected = this.Results.FirstOrDefault(row => row.Session.Id == selectedId)
                ?? this.Results.FirstOrDefault();
            // A reply error takes precedence. Otherwise status is empty when rows exist, and with
            // no rows it distinguishes an empty query from one with no matches.
            this.Status = reply.Error ?? (this.Results.Count is > 0
                ? ""
                : string.IsNullOrWhiteSpace(this.Query)
                    ? AdeText.Get("NoSavedSessions")
                    : AdeText.Get("NoMatches"));
        }
        catch (OperationCanceledException) when (current.IsCancellationRequested)
        {
            /* A replacement search owns the result set. */
        }
        finally
        {
            // A newer search may already have replaced this source, so only this search's own
            // source is cleared. The using statement disposes it either way.
            if (ReferenceEquals(this.pending, current))
            {
                this.pending = null;
            }
        }
    }

    public Task OpenSelected() => this.Selected is { } row ? this.open(row.Session) : Task.CompletedTask;

    public void Dispose()
    {
        if (this.disposed)
        {
            return;
        }
        this.disposed = true;
        this.pending?.Cancel();
        this.binding.Dispose();
        this.sessions.Dispose();
    }
}
