/*
 * Contract for a store of named secrets, offered in blocking and cancellable async forms; Resolve
 * may yield null when nothing is found, Delete reports success as a bool, and List returns names
 * only.
 */
namespace Evrizo.Secrets;

// Transports secret *values* only; entry *names* are never secret.
public interface IPlatformSecretStore
{
    string? Resolve(string name);
    void Store(string name, string secret);
    bool Delete(string name);
    IReadOnlyList<string> List();

    Task<string?> ResolveAsync(string name, CancellationToken ct);
    Task StoreAsync(string name, string secret, CancellationToken ct);
    Task<bool> DeleteAsync(string name, CancellationToken ct);
    Task<IReadOnlyList<string>> ListAsync(CancellationToken ct);
}
