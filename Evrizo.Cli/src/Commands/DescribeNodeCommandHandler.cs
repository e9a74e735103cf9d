/*
 * Looks up one node type's definition by id and prints its inputs, outputs and parameters, either
 * as a JSON schema or as readable text. Execute resolves the definition through the injected
 * provider and turns an unknown type into an error message with exit code 1. For JSON it maps the
 * definition onto DTOs with ToDto; otherwise WriteHuman prints it. The two formats differ: the
 * text view leaves out hidden parameters and lists less detail for output ports.
 */
using System.Linq;
using Evrizo.Cli.Output;
using Evrizo.Core.Abstractions;

namespace Evrizo.Cli.Commands;

internal sealed class DescribeNodeCommandHandler
{
    private readonly INodeDefinitionProvider definitions;

    public DescribeNodeCommandHandler(INodeDefinitionProvider definitions)
    {
        this.definitions = definitions;
    }

    public int Execute(string typeId, OutputFormat format, CliIo io)
    {
        NodeDefinition definition;
        try
        {
            // Only UnknownNodeTypeException is handled; any other error from the provider
            // propagates.
            definition = definitions.GetDefinition(typeId);
        }
        catch (UnknownNodeTypeException)
        {
            io.Error.WriteLine($"Unknown node type '{typeId}'. Run 'evrizo list-nodes' to see available node types.");
            return 1;
        }

        if (format == OutputFormat.Json)
        {
            // Write rather than WriteLine, so the output ends exactly as CliJson.Serialize
            // produced it.
            io.Out.Write(CliJson.Serialize(ToDto(definition)));
            return 0;
        }

        WriteHuman(definition, io.Out);
        return 0;
    }

    /// <summary>
    /// Port kinds, parameter kinds and editors are written as their enum names in lower case, so a
    /// member named Boolean becomes "boolean".
    /// </summary>
    private static NodeSchemaDto ToDto(NodeDefinition def) => new(
        def.Descriptor.TypeId,
        def.Descriptor.DisplayName,
        def.Descriptor.Description,
        def.Descriptor.Category)
    {
        Inputs = def.Inputs.Select(p => new PortSchemaDto(
            p.Name,
            p.Kind.ToString().ToLowerInvariant(),
            p.Required,
            p.AcceptsBackEdge)).ToArray(),
        Outputs = def.Outputs.Select(p => new PortSchemaDto(
            p.Name,
            p.Kind.ToString().ToLowerInvariant(),
            p.Required,
            p.AcceptsBackEdge)).ToArray(),
        Parameters = def.Parameters.Select(p =>
        {
            var dto = new ParameterSchemaDto(
                p.Name,
                p.Kind.ToString().ToLowerInvariant(),
                p.Required,
                p.Default,
                p.Editor.ToString().ToLowerInvariant())
            {
                Label = p.Label,
                Description = p.Description,
                Choices = p.Choices,
                Min = p.Min,
                Max = p.Max,
                Step = p.Step
            };

            // False is stored as null, so only hidden parameters carry a Hidden value.
            dto.Hidden = p.Hidden ? true : null;
            // A visibility rule keeps just the parameter it depends on and the values that make
            // this one visible.
            dto.VisibleWhen = p.VisibleWhen is null
                ? null
                : new VisibilityRuleDto(p.VisibleWhen.DependsOn, p.VisibleWhen.WhenValueIn);
            return dto;
        }).ToArray()
    };

    private static void WriteHuman(NodeDefinition def, System.IO.TextWriter output)
    {
        // The header holds the type id, display name and category, followed by the description and
        // a blank line.
        output.WriteLine($"{def.Descriptor.TypeId} — {def.Descriptor.DisplayName} [{def.Descriptor.Category}]");
        output.WriteLine(def.Descriptor.Description);
        output.WriteLine();

        output.WriteLine("Inputs:");
        if (def.Inputs.Count == 0)
            output.WriteLine("  (none)");
        foreach (var p in def.Inputs)
        {
            var requirement = p.Required ? "required" : "optional";
            var back = p.AcceptsBackEdge ? ", back-edge" : "";
            output.WriteLine($"  - {p.Name} ({p.Kind}, {requirement}{back})");
        }

        output.WriteLine("Outputs:");
        if (def.Outputs.Count == 0)
            output.WriteLine("  (none)");
        // Outputs show only name and kind; required and back-edge flags appear in the JSON form
        // alone.
        foreach (var p in def.Outputs)
            output.WriteLine($"  - {p.Name} ({p.Kind})");

        output.WriteLine("Parameters:");
        // Hidden parameters are left out of the text view, and "(none)" is printed when every
        // parameter is hidden.
        var visible = def.Parameters.Where(p => !p.Hidden).ToArray();
        if (visible.Length == 0)
            output.WriteLine("  (none)");
        foreach (var p in visible)
        {
            var requirement = p.Required ? "required" : "optional";
            // A default of 3 adds ", default=3". Choices a and b add ", choices=[a|b]", and an
            // empty choices list adds nothing.
            var deflt = p.Default is null ? "" : $", default={p.Default}";
            var choices = p.Choices is { Count: > 0 }
                ? $", choices=[{string.Join("|", p.Choices)}]"
                : "";
            var description = string.IsNullOrWhiteSpace(p.Description) ? "" : $" — {p.Description}";
            output.WriteLine($"  - {p.Name} ({p.Kind}, {requirement}{deflt}{choices}){description}");
        }
    }
}
