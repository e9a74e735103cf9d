/*
 * Declares how the host picks and resolves models, reads provider state and its change
 * notifications, rejects an item by id and version, and runs provider commands.
 */
using Evrizo.Ade.Sessions;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade.Host;

/// <summary>Provider/model catalog, profiles, migration, and live session sinks.</summary>
public interface ISessionProviders
{
    ProviderState State { get; }
    event Action? Changed;
    ModelChoice SelectModel(ModelChoice choice);
    AgentRun Resolve(ModelChoice choice);
    void Reject(string id, long version);
    Task<CommandReply> ExecuteAsync(AdeCommand command, CancellationToken ct);
}
