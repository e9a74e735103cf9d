namespace Evrizo.Ade.Sessions;

/// <summary>A running agent and the protocol client on its standard streams.</summary>
public interface IAgentConnection : IAsyncDisposable
{
    AcpClient Client { get; }

    /// <summary>What the agent has written to its error stream so far, for error messages.</summary>
    string Diagnostic { get; }

    /// <summary>Reports which session this agent now serves.</summary>
    void SessionBound(AgentBinding binding);
}
