/*
 * Keeps the stored provider connections and turns text commands into edits of them. Catalog and
 * discovery commands answer without touching state, and model edits apply at once under the sync
 * lock. Check, save, login, refresh and drop queue on the edits semaphore and do their outside
 * calls with no lock held; they take the lock only to merge and write. Every change goes through
 * Commit or SetDefault, which raise Revision before storage writes it, and Changed fires after the
 * lock is released. Resolve turns a model choice into an AgentRun whose key comes from storage or
 * the environment.
 */
using Evrizo.Ade.Sessions;
using Evrizo.Core.Abstractions;
using Evrizo.Shared.Ade;
using System.Text.Json;

namespace Evrizo.Ade.Host;

/// <summary>
/// The Connection Provider directory and manager.
/// It alone resolves providers to Sessions's storage-free catalog, owns every stored
/// credential, and emits resolved choices.
/// </summary>
public sealed partial class ConnectionDirectory : ISessionProviders
{
    private readonly ConnectionStorage storage;
    /// <summary>
    /// Looks up a variable by name; the constructor falls back to the process environment, and
    /// every environment key and catalog default is read through it.
    /// </summary>
    private readonly Func<string, string?> environment;
    private readonly IProviderAgent agent;
    /// <summary>An edit, an explicit check and a refresh all take this turn:
    /// the outside HTTP never happens while <see cref="sync"/> is held, so a slow check
    /// cannot block a send.</summary>
    private readonly SemaphoreSlim edits = new(1);
    /// <summary>
    /// Guards all reads and writes of the stored state; it is held only for in-memory work and
    /// storage writes, never across an await.
    /// </summary>
    private readonly object sync = new();

    public ProviderState State { get { lock (sync) return state; } }

    /// <summary>
    /// Unsynchronized view of the stored state; every member that uses it must already hold sync.
    /// </summary>
    private ProviderState state => storage.State;

    public ConnectionDirectory(string root, IConnectionKeys keys, IProviderAgent agent, Func<string, string?>? environment = null)
    {
        storage = new ConnectionStorage(root, keys);
        this.environment = environment ?? Environment.GetEnvironmentVariable; this.agent = agent; }

    /// <summary>
    /// A state change was just saved (raised off-lock).
    /// </summary>
    public event Action? Changed;

    public async Task<CommandReply> ExecuteAsync(AdeCommand command, CancellationToken ct)
    {
        // Catalog metadata stays public and immediate; discovery can inspect all
        // provider CLIs concurrently.
        if (command.Action == "provider-catalog")
            return new CommandReply { Catalog = ProviderCatalog.Kinds.Select(Describe).ToArray() };
        // Only local and login kinds are probed, and Task.WhenAll returns results in catalog
        // order.
        if (command.Action == "provider-discover")
            return new CommandReply { Catalog = await Task.WhenAll(ProviderCatalog.Kinds.Where(kind => kind.Kind is "local" or "login").Select(kind => DiscoverAsync(kind, ct))) };
        // These are immediate, no-I/O calls.
        if (command.Action is "provider-mark" or "provider-add-model" or "provider-remove-model" or "provider-context"
            or "provider-default")
        {
            // These edits skip the edits semaphore, so they can land while a check is awaiting
            // HTTP. A command without a connection reaches here as null and is rejected.
            lock (sync) ChangeModel(Find(command) ?? throw new ArgumentException(AdeText.Get("SelectAConnection")), command);
            Changed?.Invoke();
            return new CommandReply();
        }
        await edits.WaitAsync(ct);
        // Taken after entering the semaphore so the catch can tell whether a save happened before
        // the failure and still notify listeners.
        var before = State.Revision;
        try
        {
            ProviderConnection? existing;
            lock (sync) existing = Find(command);
            if (command.Action is "provider-check" or "provider-save" or "provider-login" or "provider-refresh")
                return await ConnectAsync(command, existing, ct);
            if (existing == null) throw new ArgumentException(AdeText.Get("SelectAConnection"));
            if (command.Action == "provider-drop")
            {
                // The agent is signed out before the record is removed; if logout throws, the
                // connection stays.
                if (ProviderCatalog.Kind(existing.Access.Preset).Kind == "login") await agent.AccountAsync("logout", ct);
                lock (sync) Commit(existing, null);
                Changed?.Invoke();
                return new CommandReply();
            }
            throw new ArgumentException(AdeText.Get("UnknownConnectionCommand"));
        }
        catch
        {
            if (State.Revision != before) Changed?.Invoke();
            throw;
        }
        finally { edits.Release(); }
    }

    private ProviderConnection? Find(AdeCommand command)
    {
        // A null Connection means a new connection; a named one that no longer exists throws
        // instead of being treated as new.
        var existing = command.Connection is null ? null
            : state.Find(command.Connection) ?? throw new ArgumentException(AdeText.Get("TheConnectionWasRemoved"));
        // A supplied AccessVersion must match the current one, so an edit made against an older
        // view fails; with no connection the null version never matches.
        if (command.AccessVersion is { } expected && expected != existing?.AccessVersion)
            throw new ArgumentException(AdeText.Get("ConnectionChanged"));
        return existing;
    }

    private async Task<CommandReply> ConnectAsync(AdeCommand command, ProviderConnection? existing, CancellationToken ct)
    {
        var refresh = command.Action == "provider-refresh";
        // A refresh ignores command.Access and reuses the stored access, so a refresh without a
        // connection fails at the null check.
        var access = refresh ? existing?.Access : command.Access;
        ArgumentNullException.ThrowIfNull(access);
        var kind = ProviderCatalog.Kind(access.Preset);
        access = Validate(access, kind);
        if (existing != null && existing.Access.Preset != access.Preset) throw new ArgumentException(AdeText.Get("TheConnectionTypeHasChanged"));
        // Non-custom presets allow one connection each; custom ones may repeat.
        if (existing == null && kind.Kind != "custom" && State.Connections.Any(c => c.Access.Preset == kind.Preset))
            throw new ArgumentException(AdeText.Get("ThisProviderIsAlreadyConnected"));
        var connection = (existing ?? new ProviderConnection(Guid.NewGuid().ToString("N"), access)) with { Access = access };

        if (kind.Kind is "login" or "local" && (command.Secret is not null || access.UseEnvironment))
            throw new ArgumentException(AdeText.Get("ThisConnectionTypeDoesNotNeed"));
        var (key, usedAlternateKey) = ReadCredential(connection, kind, command.Secret);
        if (key?.Any(char.IsControl) == true) throw new ArgumentException(AdeText.Get("EnterTheKeyOnASingle"));
        if (kind.KeyVariable != null && string.IsNullOrWhiteSpace(key)) throw new ArgumentException(AdeText.Get("EnterAKey"));
        // A newly entered secret gets a fresh slot id and an unchanged stored key keeps its slot.
        // Environment keys and empty keys get none. For example, Secret "abc" with UseEnvironment
        // off gives a new slot.
        var slot = !access.UseEnvironment && !string.IsNullOrEmpty(key)
            ? command.Secret != null ? Guid.NewGuid().ToString("N") : connection.KeySlot : null;
        connection = connection with { KeySlot = slot };

        if (command.Action == "provider-login")
        {
            if (kind.Kind != "login") throw new ArgumentException(AdeText.Get("ThisConnectionDoesNotSupportSign"));
            await agent.AccountAsync("login", ct);
        }
        ModelListing? listing = null;
        if (command.Action != "provider-save")
        {
            using var bounded = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try
            {
                // Only this 15-second bound becomes "unreachable"; a cancellation from the caller
                // passes through and is rethrown below.
                bounded.CancelAfter(TimeSpan.FromSeconds(15));
                // A key read from the alternate variable is not handed to the run.
                listing = await agent.ListAsync(new AgentRun(access, "") { Key = usedAlternateKey ? null : key }, bounded.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { listing = new ModelListing("unreachable", []); }
            ct.ThrowIfCancellationRequested();
            if (listing.Status != "ok")
            {
                // Only a refresh marks the stored connection as errored; check and login just
                // report the outcome.
                if (refresh && listing.Status == "key-rejected") Reject(connection.Id, connection.AccessVersion);
                return new CommandReply { Outcome = listing.Status, Error = Message(listing.Status) };
            }
        }
        lock (sync)
        {
            // Models are read from the current state, not from existing, so marks and edits made
            // while the listing was awaited survive the merge.
            var previousModels = state.Find(connection.Id)?.Models ?? [];
            connection = connection with
            {
                Models = listing == null ? previousModels : Merge(previousModels, listing, kind.DefaultModel),
                Quota = listing?.Quota,
                ListedCount = listing?.Models.Length ?? connection.ListedCount,
                Status = listing == null ? "unverified" : "ok", AccessVersion = connection.AccessVersion + 1,
            };
            // A call cancelled during the wait saves nothing.
            ct.ThrowIfCancellationRequested();
            Commit(existing, connection, key);
        }
        Changed?.Invoke();
        return new() { Id = connection.Id };
    }

    private static string Message(string outcome) => outcome switch
    {
        "key-rejected" => AdeText.Get("TheProviderRejectedTheKeyOr"), "no-api" => AdeText.Get("NoAPIAtThisAddress"), "no-list" => AdeText.Get("TheProviderDoesNotSupplyA"), _ => AdeText.Get("TheServerIsNotResponding")
    };

    private static ProviderAccess Validate(ProviderAccess access, ProviderKind kind)
    {
        // Only custom and local kinds keep an address, trimmed; others drop it.
        var address = kind.Kind is "custom" or "local" ? access.Address?.Trim() : null;
        if (kind.Kind is "custom" or "local") ProviderCatalog.ValidateAddress(address, access.AllowHttp);
        if (kind.ParameterVariable != null)
        {
            if (string.IsNullOrWhiteSpace(access.Parameter)) throw new ArgumentException(AdeText.Format("RequiredField", kind.ParameterLabel));
            if (kind.ParameterIsAddress) ProviderCatalog.ValidateAddress(access.Parameter, access.AllowHttp);
        }
        var name = kind.Kind == "custom" ? string.IsNullOrWhiteSpace(access.Name) ? new Uri(address!).Authority : access.Name.Trim() : kind.Preset;
        return access with { Name = name, Address = address, Parameter = kind.ParameterVariable == null ? null : access.Parameter?.Trim() };
    }

    private static ProviderModel[] Merge(ProviderModel[] previous, ModelListing listing, string defaultModel)
    {
        var known = previous.ToDictionary(m => m.Id);
        var result = new List<ProviderModel>();
        // Listed ids keep listing order, with duplicates removed by ordinal comparison. A known
        // model keeps its flags, is no longer missing, and takes fresh display names and effort
        // levels. A new id gets an entry whose flag is set only for the kind's default model.
        foreach (var id in listing.Models.Distinct(StringComparer.Ordinal))
        {
            if (!known.Remove(id, out var current)) current = new(id, id == defaultModel, false, false);
            result.Add(current with { Missing = false, DisplayName = listing.DisplayNames?.GetValueOrDefault(id), EffortLevels = listing.EffortLevels?.GetValueOrDefault(id) ?? [] });
        }
        // Unlisted models survive only if manual or marked; marked ones are flagged missing. With
        // previous a(marked), b, c(manual) and listing a, d, the result is a, d, c, and b is
        // dropped.
        result.AddRange(known.Values.Where(m => m.Manual || m.Marked).Select(m => m with { Missing = !m.Manual, EffortLevels = [] }));
        return result.ToArray();
    }

    private void Commit(ProviderConnection? old, ProviderConnection? replacement, string? key = null)
    {
        var connections = state.Connections.ToList();
        // A null replacement removes old, so old must then be present; an index of -1 appends.
        var index = old == null ? -1 : connections.FindIndex(c => c.Id == old.Id);
        if (replacement == null) connections.RemoveAt(index);
        else if (index < 0) connections.Add(replacement);
        else connections[index] = replacement;
        var next = state with { Connections = connections.ToArray() };
        // The default stays if its offer still exists, rebuilt with its effort. Otherwise it falls
        // to the first marked model across connections in order, or null.
        if (next.FindOffer(next.Default) is { } pair) next = next with { Default = pair.Item1.Choice(pair.Item2, next.Default?.Effort) };
        else next = next with { Default = connections.SelectMany(c => c.Models.Where(m => m.Marked).Select(m => c.Choice(m.Id))).FirstOrDefault() };
        storage.Write(next with { Revision = state.Revision + 1 }, old, replacement, key);
    }

    /// <summary>
    /// Also raises Revision, so listeners comparing revisions see a default change.
    /// </summary>
    private void SetDefault(ModelChoice choice) => storage.Write(state with { Default = choice, Revision = state.Revision + 1 });

    private (ProviderConnection, ProviderModel) RequireOffer(ModelChoice? choice)
    {
        var offer = state.FindOffer(choice);
        // A null choice yields the selection hint; a choice that matches no offer yields the
        // unavailable message.
        if (offer == null) throw new UnavailableModelException(choice == null ? ModelChoice.SelectionHint : UnavailableModelException.Unavailable);
        return offer.Value;
    }

    /// <summary>Sets the default offer.</summary>
    public ModelChoice SelectModel(ModelChoice choice)
    {
        ModelChoice next;
        lock (sync)
        {
            var (connection, model) = RequireOffer(choice);
            next = connection.Choice(model, choice.Effort);
            // Selecting the current default writes nothing and raises no event.
            if (next == state.Default) return next;
            SetDefault(next);
        }
        Changed?.Invoke();
        return next;
    }

    public AgentRun Resolve(ModelChoice? choice)
    {
        lock (sync)
        {
            var (connection, model) = RequireOffer(choice);
            var kind = ProviderCatalog.Kind(connection.Access.Preset);
            var (key, usedAlternateKey) = ReadCredential(connection, kind);
            return new AgentRun(connection.Access, model.Id, model.Context) { Effort = model.ResolveEffort(choice?.Effort), Version = connection.AccessVersion,
                Key = usedAlternateKey ? null : key, RequiresStoredKey = connection.KeySlot != null || (connection.Access.UseEnvironment && !usedAlternateKey) };
        }
    }

    public void Reject(string id, long version)
    {
        lock (sync)
        {
            var c = state.Find(id);
            // A stale version means the connection was re-saved since the run began, so the newer
            // state is not overwritten; an already errored one is skipped to avoid a redundant
            // write and event.
            if (c == null || c.AccessVersion != version || c.Status == "error") return;
            Commit(c, c with { Status = "error" });
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// The never-logged accessor: stored slot, launch-time environment name, or a
    /// not-yet-saved replacement.
    /// </summary>
    private (string? Key, bool UsedAlternate) ReadCredential(ProviderConnection connection, ProviderKind kind, string? replacement = null)
    {
        // Without environment use, an unsaved replacement wins over the stored key.
        if (!connection.Access.UseEnvironment) return (replacement ?? storage.ReadKey(connection), false);
        var variable = EnvironmentName(kind);
        // With no variable holding a value the result is (null, false).
        return variable is null ? default : (environment(variable), variable == kind.AlternateKeyVariable);
    }

    /// <summary>The first launch-time environment name that holds a key, or nothing,
    /// which means the SDKs authenticate on their own.</summary>
    private string? EnvironmentName(ProviderKind kind) => kind.KeyVariable is null ? null : new[]
    {
        CredentialStore.EnvVarName(kind.Preset), kind.KeyVariable, kind.AlternateKeyVariable,
    }.OfType<string>().FirstOrDefault(name => !string.IsNullOrWhiteSpace(environment(name)));

    private ProviderKind Describe(ProviderKind kind)
    {
        if (kind.ParameterVariable is { } variable)
        {
            // An address that fails validation, even with http allowed, is dropped rather than
            // failing the whole catalog.
            var value = environment(variable) ?? (kind.AlternateParameterVariable is { } alternate ? environment(alternate) : null);
            if (kind.ParameterIsAddress && value is not null)
                try { ProviderCatalog.ValidateAddress(value, allowHttp: true); }
                catch (ArgumentException) { value = null; }
            kind = kind with { ParameterDefault = value };
        }
        // A kind whose key is found in the environment is labelled with the variable name.
        return EnvironmentName(kind) is { } name ? kind with { EnvironmentKey = name, Found = AdeText.Get("FoundEnvironmentKey") + name } : kind;
    }
}
