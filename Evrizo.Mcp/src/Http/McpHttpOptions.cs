namespace Evrizo.Mcp.Http;

/// <summary>
/// Configuration for the HTTP MCP server.
/// </summary>
public sealed record McpHttpOptions(
    int Port,
    string Token,
    TimeSpan? IdleTimeout = null,
    string? InstanceFile = null);
