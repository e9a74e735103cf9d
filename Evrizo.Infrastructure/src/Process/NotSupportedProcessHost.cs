/*
 * Fallback process host that refuses every start request with PlatformNotSupportedException,
 * without launching anything.
 */
using Evrizo.Core.Abstractions;

namespace Evrizo.Infrastructure.Process;

public sealed class NotSupportedProcessHost : IProcessHost
{
    public IProcessHandle StartSuspended(ProcessRequest request) =>
        throw new PlatformNotSupportedException("Scoped (suspended, Job-Object-reaped) processes are " +
                                                "only supported on Windows.");
}
