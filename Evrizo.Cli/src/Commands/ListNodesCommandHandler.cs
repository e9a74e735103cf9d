/*
 * Lists the registered node definitions, keeping only one category when given and sorting by type
 * id with ordinal comparison so the order does not depend on culture. The result is printed as a
 * JSON array or as one text line per node.
 */
using Evrizo.Cli.Output;
using Evrizo.Core.Abstractions;

namespace Evrizo.Cli.Commands;

/// <summary>Prints the node catalog, optionally filtered by category.</summary>
internal sealed class ListNodesCommandHandler
{
    private readonly INodeRegistry _registry;
    public ListNodesCommandHandler(INodeRegistry registry) => _registry = registry;

    public int Execute(string? category, OutputFormat format, CliIo io)
    {
        // The category match ignores case. A null category keeps every node, and an unmatched one
        // gives an empty list that still exits with success.
        List<NodeDefinition> defs = _registry.AvailableNodes
            .Where(d => category is null || string.Equals(d.Descriptor.Category, category, StringComparison.OrdinalIgnoreCase))
            .OrderBy(d => d.Descriptor.TypeId, StringComparer.Ordinal).ToList();

        if (format == OutputFormat.Json)
        {
            List<NodeInfoDto> dtos = defs.Select(d => new NodeInfoDto(d.Descriptor.TypeId, d.Descriptor.DisplayName, d.Descriptor.Description, d.Descriptor.Category)).ToList();
            io.Out.Write(CliJson.Serialize(dtos));
        }
        else
        {
            foreach (NodeDefinition d in defs)
                io.Out.WriteLine($"{d.Descriptor.TypeId}  {d.Descriptor.DisplayName}  [{d.Descriptor.Category}]  — {d.Descriptor.Description}");
        }
        return ExitCodes.Success;
    }
}
