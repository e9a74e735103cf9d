/*
 * Validates the node's parameters, opens a FileSystemWatcher on the chosen directory, forwards
 * each subscribed event kind to a FileEventDebouncer that writes to the trigger sink, and waits
 * until the caller cancels or the watcher reports a fatal error. The watcher is stored in a field
 * before any handler is attached, so DisposeAsync, called from another task, can tear it down at
 * the same time as RunAsync's own finally block. The Error handler records the first fatal
 * exception and cancels a linked token. That stops the debouncer loop, and RunAsync then rethrows
 * the recorded exception. The factory builds a new node on each Create, so every trigger owns its
 * own watcher field.
 */
using Evrizo.Core.Abstractions;
using Evrizo.Core.Execution;

namespace Evrizo.Nodes.Triggers;

public sealed class FileWatchNode : ITriggerSource, IAsyncDisposable
{
	public NodeDescriptor Descriptor { get; } = new("trigger.file", "File Watch",
		"Watches a directory and starts a fresh run when a matching file is created/changed/deleted/renamed. Emits the changed file's path (event kind in metadata) — wire it into a Read File node. Best-effort: the OS watcher can coalesce, duplicate, or miss events (especially on network paths), and a move across the watch boundary appears as created+deleted. Avoid watching a directory the same flow writes into (self-trigger loop).",
		"Triggers", "file-watch");

	public IReadOnlyList<PortDescriptor> Outputs { get; } =
	[
		new PortDescriptor("path", PortKind.Text, Required: true),
	];

	public IReadOnlyList<ParameterDescriptor> Parameters { get; } = new[]
	{
		new ParameterDescriptor("path", PortKind.Text, false, "", "Watch directory", null, ParameterEditor.Directory),
		new ParameterDescriptor("filter", PortKind.Text, false, "*", "Filter", "Filename glob (e.g. *.json). * = all. Not a path."),
		new ParameterDescriptor("recursive", PortKind.Text, false, "false", "Recursive", "Include subdirectories.", ParameterEditor.Bool),
		new ParameterDescriptor("events", PortKind.Text, false, "created,changed,deleted", "Events", "Comma list of created/changed/deleted/renamed/all."),
		new ParameterDescriptor("debounce", PortKind.Text, false, "200ms", "Debounce", "Per-path coalesce window (e.g. 200ms, 2s)."),
	};

	/// <summary>The live OS watcher, published before subscription so <see cref="DisposeAsync"/> can detach + dispose it from another task during trigger stop/reload.</summary>
	private FileSystemWatcher? _watcher;

	public async Task RunAsync(ITriggerSink sink, TriggerRunContext ctx, CancellationToken ct)
	{
		var id = ctx.NodeId;
		var parameters = ctx.Parameters;
		// A null or blank path becomes empty and is rejected. Path.GetFullPath resolves a relative
		// path against the process's current directory.
		var rawPath = (parameters.GetValueOrDefault("path") ?? "").Trim();
		if (rawPath.Length == 0) throw new InvalidOperationException($"File Watch '{id}': path is required.");
		var fullPath = Path.GetFullPath(rawPath);
		if (!Directory.Exists(fullPath)) throw new InvalidOperationException($"File Watch '{id}': watch path is not a directory: {fullPath}.");

		// ParseEvents throws on empty or unknown kinds, so a bad configuration fails before any
		// watcher exists.
		var kinds = ParseEvents(id, parameters.GetValueOrDefault("events"));
		if (!DurationParser.TryParse(parameters.GetValueOrDefault("debounce"), out var debounce))
			throw new InvalidOperationException($"File Watch '{id}': invalid debounce '{parameters.GetValueOrDefault("debounce")}'.");
		// A sub-millisecond positive duration would behave as "no debounce" rather than a real window. Require >= 1ms.
		if (debounce < TimeSpan.FromMilliseconds(1)) throw new InvalidOperationException($"File Watch '{id}': debounce must be at least 1ms (got '{parameters.GetValueOrDefault("debounce")}').");

		// An empty value means false. Anything else must pass bool.TryParse, so "True" is accepted
		// but "yes" or "1" throws.
		var recursiveRaw = (parameters.GetValueOrDefault("recursive") ?? "").Trim();
		var recursive = false;
		if (recursiveRaw.Length > 0 && !bool.TryParse(recursiveRaw, out recursive))
			throw new InvalidOperationException($"File Watch '{id}': invalid recursive '{recursiveRaw}' (true/false).");

		var filter = (parameters.GetValueOrDefault("filter") ?? "").Trim();
		// A blank filter falls back to "*", which matches every file name.
		if (filter.Length == 0) filter = "*";
		// FileSystemWatcher only accepts a bare filename pattern, not a path (it throws). Reject a path-fragment filter here so an invalid run config surfaces an
		// actionable error instead of the raw FileSystemWatcher ctor exception.
		if (filter.Contains('/') || filter.Contains('\\')) throw new InvalidOperationException($"File Watch '{id}': filter '{filter}' must be a filename pattern, not a path.");

		var debouncer = new FileEventDebouncer(ctx.Clock, sink, debounce);
		// The linked source lets the Error handler stop the debouncer without cancelling the
		// caller's token, while cancellation by the caller still flows through to it.
		using var mapped = CancellationTokenSource.CreateLinkedTokenSource(ct);
		// Holds only the first fatal watcher exception, set once through CompareExchange and read
		// with Volatile after the debouncer returns.
		Exception? fatal = null;
		try
		{
			FileSystemWatcher watcher;
			// The NotifyFilter covers only name, size and last-write changes, so a change to
			// attributes alone raises no Changed event. The buffer is enlarged to 65536 bytes to
			// make overflow less likely.
			try { watcher = new FileSystemWatcher(fullPath, filter) { IncludeSubdirectories = recursive, InternalBufferSize = 65536, NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite }; }
			catch (ArgumentException e) { throw new InvalidOperationException($"File Watch '{id}': could not watch '{fullPath}' (filter '{filter}'): {e.Message}", e); }
			_watcher = watcher; // publish so DisposeAsync can detach this watcher on trigger stop/reload
			// Only subscribe the kinds actually requested, so an "events: created,changed" configuration
			// never fires on Renamed/Deleted.
			if (kinds.Contains(WatcherChangeTypes.Created)) watcher.Created += (_, e) => debouncer.Post(WatcherChangeTypes.Created, e.FullPath, null);
			if (kinds.Contains(WatcherChangeTypes.Changed)) watcher.Changed += (_, e) => debouncer.Post(WatcherChangeTypes.Changed, e.FullPath, null);
			if (kinds.Contains(WatcherChangeTypes.Deleted)) watcher.Deleted += (_, e) => debouncer.Post(WatcherChangeTypes.Deleted, e.FullPath, null);
			if (kinds.Contains(WatcherChangeTypes.Renamed)) watcher.Renamed += (_, e) => debouncer.Post(WatcherChangeTypes.Renamed, e.FullPath, e.OldFullPath);
			watcher.Error += (_, e) =>
			{
				var ex = e.GetException();
				// An overflow is not fatal. Individual events were lost, so the debouncer is told
				// about an overflow for the whole watch root instead.
				if (ex is InternalBufferOverflowException) { debouncer.PostOverflow(fullPath); return; }
				// Errors that arrive after the caller has cancelled are ignored, so shutdown stays
				// an ordinary cancellation.
				if (ct.IsCancellationRequested) return;
				// Only the thread that stores the first error cancels. Cancel can race with the
				// disposal of mapped when RunAsync exits, which is why ObjectDisposedException is
				// caught.
				if (Interlocked.CompareExchange(ref fatal, ex, null) is null) { try { mapped.Cancel(); } catch (ObjectDisposedException) { } }
			};
			// Events are enabled only after all handlers are attached, so no early event is raised
			// before anything is listening.
			try { watcher.EnableRaisingEvents = true; } catch (Exception e) { throw new InvalidOperationException($"File Watch '{id}': could not start watching '{fullPath}': {e.Message}", e); }
			// If the caller cancelled, OperationCanceledException propagates. If a fatal error
			// caused the cancel, the exception is swallowed here and the error is rethrown just
			// below.
			try { await debouncer.RunAsync(mapped.Token).ConfigureAwait(false); }
			catch (OperationCanceledException) when (Volatile.Read(in fatal) is not null) { } // fatal watcher error cancelled us
			var error = Volatile.Read(in fatal);
			if (error is not null) throw error;
		}
		finally { DisposeWatcher(); }
	}

	// Idempotent watcher teardown for BOTH normal completion and external stop/reload (DisposeAsync). Interlocked.Exchange makes whichever caller arrives
	// first dispose the watcher exactly once and leaves the field null for the other.
	public ValueTask DisposeAsync() { DisposeWatcher(); return ValueTask.CompletedTask; }

	private void DisposeWatcher()
	{
		// Exchange gives the watcher to exactly one caller, so RunAsync's finally block and
		// DisposeAsync never dispose it twice.
		var w = Interlocked.Exchange(ref _watcher, null);
		w?.Dispose();
	}

	private static HashSet<WatcherChangeTypes> ParseEvents(string id, string? raw)
	{
		var trimmed = (raw ?? "").Trim();
		if (trimmed.Length == 0) throw new InvalidOperationException($"File Watch '{id}': events is required (created/changed/deleted/renamed/all).");
		var set = new HashSet<WatcherChangeTypes>();
		// The entries are trimmed and empty ones dropped, and matching ignores case. For example,
		// " Created, ,ALL " yields "Created" and "ALL". Duplicate kinds collapse in the set.
		foreach (var token in trimmed.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			switch (token.ToLowerInvariant())
			{
				case "created": set.Add(WatcherChangeTypes.Created); break;
				case "changed": set.Add(WatcherChangeTypes.Changed); break;
				case "deleted": set.Add(WatcherChangeTypes.Deleted); break;
				case "renamed": set.Add(WatcherChangeTypes.Renamed); break;
				case "all": set.Add(WatcherChangeTypes.Created); set.Add(WatcherChangeTypes.Changed); set.Add(WatcherChangeTypes.Deleted); set.Add(WatcherChangeTypes.Renamed); break;
				default: throw new InvalidOperationException($"File Watch '{id}': invalid event kind '{token}' (created/changed/deleted/renamed/all).");
			}
		}
		// This is reached when the input holds only separators, such as "," or " , ".
		if (set.Count == 0) throw new InvalidOperationException($"File Watch '{id}': events is required (created/changed/deleted/renamed/all).");
		return set;
	}
}

public sealed class FileWatchSourceFactory : ITriggerSourceFactory
{
	/// <summary>
	/// Definition comes from a throwaway instance that is never run. Create returns a fresh node
	/// for each trigger.
	/// </summary>
	public NodeDefinition Definition { get; } = NodeDefinition.FromSource(new FileWatchNode());
	public ITriggerSource Create() => new FileWatchNode();
}
