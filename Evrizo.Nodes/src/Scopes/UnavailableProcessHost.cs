using System;
using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Scopes;

/// <summary>
/// Fallback <see cref="IProcessHost"/> whose <see cref="StartSuspended"/> throws
/// <see cref="InvalidOperationException"/> because no host is configured.
/// </summary>
internal sealed class UnavailableProcessHost : IProcessHost
{
    /// <summary>
    /// Stateless, so one shared instance is enough for every start node built without a host.
    /// </summary>
    public static readonly UnavailableProcessHost Instance = new();
    public IProcessHandle StartSuspended(ProcessRequest request)
        => throw new InvalidOperationException(
            "No IProcessHost is configured; process.start requires the host to be wired in the composition root.");
}
