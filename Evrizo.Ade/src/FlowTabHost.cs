using System;
using System.Threading.Tasks;
using Evrizo.Ade.Flows;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade;

/// <summary>Everything the flow tabs need beyond their node metadata: the project root, the live
/// command channel (<paramref name="Send"/>) and its running bit (<paramref name="StartHost"/> +
/// <paramref name="Indicators"/>), plus the hooks for handing an assistant over
/// (<see cref="AgentLogPath"/>/<see cref="OpenProviders"/>).</summary>
public sealed record FlowTabHost(
    string Project,
    Func<AdeCommand, Task<CommandReply>> Send,
    Action StartHost,
    SessionIndicators Indicators)
{
    /// <summary>runtime node id → its agent's log path;
    /// null = fall back to the conversation convention. Consulted when handing an assistant over.</summary>
    public Func<string, string?> AgentLogPath { get; init; } = _ => null;

    /// <summary>runtime node id → open the provider window at the assistant's right. Defaults to doing nothing.</summary>
    public Func<string, Task> OpenProviders { get; init; } = _ => Task.CompletedTask;

    /// <summary>Authored per-kind flow behaviour — keyed on <c>NodeKind.Id</c>. Not set unless a room supplies one.</summary>
    public FlowMetadataRegistry Registry { get; init; } = null!;
}
