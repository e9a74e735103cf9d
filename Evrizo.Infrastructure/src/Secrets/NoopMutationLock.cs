/*
 * A mutation lock whose Acquire takes nothing and whose handle does nothing when disposed.
 */
namespace Evrizo.Infrastructure.Secrets;

public sealed class NoopMutationLock : ISecretMutationLock
{
    public IDisposable Acquire() => new Noop();
    private sealed class Noop : IDisposable { public void Dispose() { } }
}
