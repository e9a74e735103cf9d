namespace Evrizo.Ade.Host;

/// <summary>Secure local storage for connection credentials. Keys never cross any wire.</summary>
public interface IConnectionKeys
{
    string? Read(string id);

    /// <summary>
    /// Stores the key under id; reading an unknown id returns null.
    /// </summary>
    void Write(string id, string key);
}
