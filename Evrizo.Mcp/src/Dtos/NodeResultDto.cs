namespace Evrizo.Mcp.Dtos;

/// <summary>The outcome of one node run by a tool, as the MCP client sees it.</summary>
/// <param name="Status">"success" or "failed".</param>
/// <param name="Error">Why the node failed; null on success.</param>
/// <param name="Outputs">Each output port with the values it emitted, in order.</param>
public sealed record NodeResultDto(string Status, string? Error, List<PortOutputDto> Outputs);

/// <summary>The values one output port emitted.</summary>
public sealed record PortOutputDto(string Port, List<object?> Values);
