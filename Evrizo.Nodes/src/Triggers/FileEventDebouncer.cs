using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Triggers;

/// <summary>
/// Trailing-debounce over raw watcher events: one coalesced <see cref="Message"/>
/// per path per quiet window. Channels in (fed by the watcher callbacks, never
/// blocking); sink out. Deterministic — holds only until-deadlines, never sleeps
/// per event.
/// </summary>
internal sealed class FileEventDebouncer
{
    // Windows paths never differ by case; Unix ones do.
    private static readonly StringComparer PathComparer =
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>
    /// PostedAt is taken at post time, so deadlines count from the report, not from when the loop
    /// reads it.
    /// </summary>
    private sealed record Raw(WatcherChangeTypes Kind, string Path, string? OldPath, DateTimeOffset PostedAt, bool IsOverflow);
    private sealed record Pending(string Path, WatcherChangeTypes Kind, string? OldPath, DateTimeOffset Deadline);

    private IClock clock;
    private ITriggerSink sink;
    private TimeSpan window;

    /// <summary>
    /// Callbacks may come from several threads; only one RunAsync may read at a time.
    /// </summary>
    private readonly Channel<Raw> _ch = Channel.CreateUnbounded<Raw>(
        new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });

    public FileEventDebouncer(IClock clock, ITriggerSink sink, TimeSpan window)
    {
        this.clock = clock;
        this.sink = sink;
        this.window = window;
    }

    /// <summary>Called from watcher callbacks. Never blocks (unbounded channel).</summary>
    public void Post(WatcherChangeTypes kind, string path, string? oldPath)
        => _ch.Writer.TryWrite(new Raw(kind, path, oldPath, clock.UtcNow, IsOverflow: false));

    public void PostOverflow(string root)
        => _ch.Writer.TryWrite(new Raw(default, root, null, clock.UtcNow, IsOverflow: true));

    public async Task RunAsync(CancellationToken ct)
    {
        var pending = new Dictionary<string, Pending>(PathComparer);
        Task<Raw>? read = null;
        Task? delay = null;

        while (!ct.IsCancellationRequested)
        {
            // One read stays outstanding across iterations and is replaced only after its item is
            // applied, so no item is taken by an abandoned read.
            read ??= _ch.Reader.ReadAsync(ct).AsTask();

            // The delay is re-armed only once it has completed. If it fires early because a path's
            // deadline moved later, the loop finds nothing due and arms again.
            if (pending.Count > 0 && (delay is null || delay.IsCompleted))
            {
                var wait = NearestDeadline(pending) - clock.UtcNow;
                // An overdue deadline gives a negative wait, clamped to zero.
                delay = clock.Delay(wait > TimeSpan.Zero ? wait : TimeSpan.Zero, ct);
            }

            // A due deadline is handled without waiting for the next event.
            if (!(delay is not null && delay.IsCompleted && pending.Count > 0))
            {
                Task waitOn = delay is null || delay.IsCompleted
                    ? read
                    : Task.WhenAny(read, delay);
                await waitOn.ConfigureAwait(false);
            }
            if (read.IsCompleted)
            {
                Apply(pending, await read.ConfigureAwait(false));
                read = null;
            }

            // Drain every event already queued so a burst debounces into one
            // deadline rather than one emission per event.
            while (_ch.Reader.TryRead(out var r)) Apply(pending, r);

            var now = clock.UtcNow;
            // Paths due together emit in ordinal order, so the order is deterministic. ToList lets
            // entries be removed while iterating.
            foreach (var key in pending.Where(kv => kv.Value.Deadline <= now).Select(kv => kv.Key).OrderBy(k => k, StringComparer.Ordinal).ToList())
            {
                Emit(pending[key]);
                pending.Remove(key);
            }
        }
        ct.ThrowIfCancellationRequested();
    }

    private void Apply(Dictionary<string, Pending> pending, Raw r)
    {
        // Overflow bypasses debouncing: it emits at once and leaves pending entries untouched.
        if (r.IsOverflow) { EmitOverflow(r.Path); return; }

        if (r.Kind == WatcherChangeTypes.Renamed)
        {
            if (r.OldPath is not null && pending.TryGetValue(r.OldPath, out var prev))
            {
                pending.Remove(r.OldPath);
                // created-then-renamed collapses back to a single created at the new name
                (WatcherChangeTypes Kind, string? OldPath) merged = prev.Kind == WatcherChangeTypes.Created
                    ? (WatcherChangeTypes.Created, null)
                    : (WatcherChangeTypes.Renamed, r.OldPath);
                // The entry moves to the new name, and the deadline restarts from the rename. With
                // a 500 ms window, a create at 0 ms and a rename at 300 ms emit one "created" at
                // 800 ms.
                pending[r.Path] = new Pending(r.Path, merged.Kind, merged.OldPath, r.PostedAt + window);
            }
            else
            {
                pending[r.Path] = new Pending(r.Path, WatcherChangeTypes.Renamed, r.OldPath, r.PostedAt + window);
            }
            return;
        }

        var next = Merge(pending.GetValueOrDefault(r.Path), r);
        pending[r.Path] = new Pending(r.Path, next.Kind, next.OldPath, r.PostedAt + window);
    }

    /// <summary>
    /// created and deleted always take the latest kind; a change after created stays created,
    /// a change after renamed stays renamed; everything else becomes changed.
    /// </summary>
    private static (WatcherChangeTypes Kind, string? OldPath) Merge(Pending? prev, Raw r)
    {
        return r.Kind switch
        {
            WatcherChangeTypes.Created => (WatcherChangeTypes.Created, null),
            WatcherChangeTypes.Deleted => (WatcherChangeTypes.Deleted, null),
            _ => prev?.Kind switch
            {
                WatcherChangeTypes.Created => (WatcherChangeTypes.Created, null),
                WatcherChangeTypes.Renamed => (WatcherChangeTypes.Renamed, prev.OldPath),
                _ => (WatcherChangeTypes.Changed, null),
            },
        };
    }

    private static DateTimeOffset NearestDeadline(Dictionary<string, Pending> pending)
    {
        var min = DateTimeOffset.MaxValue;
        // MaxValue is returned only when empty; callers check Count first.
        foreach (var p in pending.Values) if (p.Deadline < min) min = p.Deadline;
        return min;
    }

    private void Emit(Pending p)
    {
        var kind = p.Kind switch { WatcherChangeTypes.Created => "created", WatcherChangeTypes.Deleted => "deleted",
            WatcherChangeTypes.Renamed => "renamed", _ => "changed" };
        var meta = MessageMetadata.Empty.With("file.event", kind).With("file.path", p.Path);
        if (p.Kind == WatcherChangeTypes.Renamed && p.OldPath is not null)
            meta = meta.With("file.oldPath", p.OldPath);
        sink.Emit(new Message(p.Path, meta));
    }

    private void EmitOverflow(string root)
    {
        sink.Emit(new Message(root, MessageMetadata.Empty
            .With("file.event", "overflow")
            .With("file.possiblyMissed", true)));
    }
}
