using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Scopes;

/// <summary>
/// Default resolver: plain passthrough, the command is returned unchanged.
/// </summary>
public sealed class PassthroughExecutableResolver : IExecutableResolver
{
    /// <summary>
    /// Never reports not found; workingDirectory is ignored and any lookup is left to process
    /// start.
    /// </summary>
    public ExecutableResolution Resolve(string command, string? workingDirectory) =>
        ExecutableResolution.Found(command);
}
