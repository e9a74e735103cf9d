namespace Evrizo.Secrets;

/// <summary>
/// No-op mutation lock; does not serialize anything.
/// </summary>
public sealed class NoopMutationLock : ISecretMutationLock
{
    /// <summary>
    /// A new handle each call, so nothing is shared between callers.
    /// </summary>
    public IDisposable Acquire() => new Noop();

    private sealed class Noop : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
