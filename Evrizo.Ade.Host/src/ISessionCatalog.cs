using Evrizo.Ade.Sessions;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade.Host;

public interface ISessionCatalog
{
    /// <summary>Reads the snapshot header without starting a handler or its protected catch-up work.</summary>
    IEnumerable<SessionView> ReadSaved();
    /// <summary>
    /// Unlike ReadSaved, this builds the full state for a session.
    /// </summary>
    SessionState OpenState(SessionView view);
    void Save(SessionView view);
    /// <summary>
    /// True when the stored session holds nothing beyond its header.
    /// </summary>
    bool ContainsOnlyMetadata(string id);
    void Delete(string id);
}
