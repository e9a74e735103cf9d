/*
 * Declares the session operations a coordinator host offers: reading, creating, archiving or
 * removing sessions, and sending prompt text.
 */
using Evrizo.Shared.Ade;

namespace Evrizo.Ade.Host;

public interface ICoordinatorHost
{
    bool HasDefaultModel { get; }
    SessionView GetSession(string sessionId);
    Task<string> CreateSessionAsync(string project);
    Task ArchiveOrRemoveSessionAsync(string sessionId);
    Task<bool> SendPromptAsync(string project, string sessionId, string text);
}
