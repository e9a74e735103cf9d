using System.Text.Json.Nodes;

namespace Evrizo.Ade.Sessions;

/// <summary>
/// Starts an agent for a session directory and delivers what the agent sends
/// unprompted to the receiver.
/// </summary>
public interface IAgentLauncher
{
    /// <summary>
    /// What the agent sends unprompted reaches the caller only through receive; the returned
    /// connection is the caller's to use.
    /// </summary>
    IAgentConnection Start(string directory, AgentRun run, Action<JsonObject> receive);
}
