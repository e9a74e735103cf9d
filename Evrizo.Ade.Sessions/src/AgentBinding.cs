namespace Evrizo.Ade.Sessions;

/// <summary>
/// An agent process bound to a session: the ADE session, the agent's own session id, the
/// connection generation, the agent's log level and whether the agent session was resumed.
/// </summary>
public sealed record AgentBinding(string Session, string AgentSession, int Generation, string LogLevel, bool Resumed);
