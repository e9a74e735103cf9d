using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Internal;

/// <summary>Small helpers for reading inputs/parameters off a node's execution input.</summary>
internal static class NodeInputExtensions
{
    /// <summary>A value carried by an input port (payload) if connected, else the same-named parameter. The conventional way a node reads an optional/wired value — wire a port and it takes precedence, otherwise the parameter (usually left unset) applies.</summary>
    public static string? WiredOrParam(this NodeExecutionInput input, string name)
    {
        // An empty wired value counts as unconnected and falls back to the parameter.
        var wired = input.Payload(name)?.ToString();
        return string.IsNullOrEmpty(wired) ? input.Param(name) : wired;
    }

    public static string? Param(this NodeExecutionInput input, string name) =>
        input.Parameters.GetValueOrDefault(name);
}
