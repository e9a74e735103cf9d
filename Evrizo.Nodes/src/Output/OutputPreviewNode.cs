/*
 * Defines a terminal preview node with one required value input and no outputs or parameters; its
 * ExecuteAsync reads nothing and completes at once with NodeResult.None.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Output;

public sealed class OutputPreviewNode : INode
{
    public NodeDescriptor Descriptor { get; } = new(
        "output.preview", "Preview",
        "Displays a value at the end of a flow.",
        "Output", "output");

    public IReadOnlyList<PortDescriptor> Inputs { get; } = new List<PortDescriptor>
    {
        new("value", PortKind.Data, Required: true)
    };

    public IReadOnlyList<PortDescriptor> Outputs { get; } = System.Array.Empty<PortDescriptor>();

    public IReadOnlyList<ParameterDescriptor> Parameters { get; } = System.Array.Empty<ParameterDescriptor>();

    public Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct)
        => Task.FromResult(NodeResult.None);
}
