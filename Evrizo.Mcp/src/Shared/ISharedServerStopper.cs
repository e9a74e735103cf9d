namespace Evrizo.Mcp.Shared;

/// <summary>
/// Requests shutdown of a running shared server.
/// </summary>
public interface ISharedServerStopper
{
    /// <summary>
    /// Only requests shutdown; completion does not imply the server has already exited.
    /// </summary>
    Task RequestStopAsync(McpInstance server, CancellationToken ct);
}
