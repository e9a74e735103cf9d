namespace Evrizo.Secrets;

/// <summary>
/// Callers hold the returned handle for the whole read-modify-write and dispose it afterwards.
/// </summary>
public interface ISecretMutationLock
{
    // Disposing the returned IDisposable releases the lock.
    IDisposable Acquire();
}
