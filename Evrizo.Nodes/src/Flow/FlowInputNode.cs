/*
 * Turns the multiline "artifacts" parameter into the node's output ports, one per parsed flow
 * variable, and refuses to execute because its values come from the invocation. The line splitting
 * it uses is shared with the flow result node.
 */
using System.Collections.Generic;
using System.Linq;
using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Flow;

/// <summary>Entry node whose ordinary outputs expose flow input variables.</summary>
public sealed class FlowInputNode : INode, IFlowEntry, IDynamicOutputs
{
    /// <summary>Registry type id.</summary>
    public const string TypeId = "flow.input";
    /// <summary>
    /// Used only by the Outputs property, so ports can be listed before any parameters are
    /// configured.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Defaults = new Dictionary<string, string>
    {
        ["artifacts"] = "request",
    };
    /// <inheritdoc />
    public NodeDescriptor Descriptor { get; } = new(TypeId, "Flow Input", "Declares named, typed flow variables; seeded by the invocation.", "Input", "input");
    /// <inheritdoc />
    public IReadOnlyList<PortDescriptor> Inputs { get; } = [];
    /// <summary>The seeded variables, one output port each.</summary>
    public IReadOnlyList<PortDescriptor> Outputs => ResolveOutputs(Defaults);

    /// <inheritdoc />
    public IReadOnlyList<ParameterDescriptor> Parameters { get; } = [new(
        "artifacts", PortKind.Text, false, "request", "Variables",
        "Named values exposed as individual output ports.", ParameterEditor.Multiline)];

    /// <inheritdoc />
    public IReadOnlyList<PortDescriptor> ResolveOutputs(IReadOnlyDictionary<string, string> parameters)
    {
        var outputs = new List<PortDescriptor>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // A missing "artifacts" key reaches Lines as null, which yields no lines and so no ports.
        foreach (var line in Lines(parameters.GetValueOrDefault("artifacts")))
        {
            // Lines that fail to parse are skipped, and only the first line with a given name is
            // kept; names are compared ordinally, so "Id" and "id" both get ports.
            if (!FlowPortVariable.TryParse(line, out var variable) || !seen.Add(variable.Name))
            {
                continue;
            }

            outputs.Add(new PortDescriptor(variable.Name, variable.Kind, variable.Required, 1, false, 1));
        }

        return outputs;
    }

    /// <inheritdoc />
    public Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct) => throw new InvalidOperationException("flow.input is invocation-seeded and never executes.");

    /// <summary>
    /// CR and LF are both separators, so "\r\n" leaves an empty piece that is removed; each piece
    /// is trimmed and whitespace-only pieces are dropped, so " a \r\n\r\n b " gives "a" and "b".
    /// </summary>
    internal static IEnumerable<string> Lines(string value) => (value ?? "").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()).Where(line => line.Length > 0);
}
