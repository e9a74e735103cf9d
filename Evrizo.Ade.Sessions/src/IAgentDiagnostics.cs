namespace Evrizo.Ade.Sessions;

/// <summary>Receives the life of each agent process, for troubleshooting.</summary>
public interface IAgentDiagnostics
{
    void Started(int pid);

    /// <param name="stderr">What the agent wrote to its error stream; may be empty.</param>
    void Exited(int pid, int code, string stderr);

    void SessionBound(int pid, AgentBinding binding);
}
