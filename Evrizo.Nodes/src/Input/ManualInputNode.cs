/*
 * A source node with no input ports that emits its "value" parameter on its single "value" output
 * port. Its ports, parameters and execution match input.value; only the descriptor id, title and
 * description differ. ExecuteAsync reads only "value" and returns a completed task.
 */
using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Input;

public sealed class ManualInputNode : INode
{
    public NodeDescriptor Descriptor { get; } = new(
        "input.manual",
        "Manual Input",
        "Emits a user-provided value.",
        "Input",
        "input");

    public IReadOnlyList<PortDescriptor> Inputs { get; } = Array.Empty<PortDescriptor>();

    public IReadOnlyList<PortDescriptor> Outputs { get; } = new[]
    {
        new PortDescriptor("value", PortKind.Data, true, 1, false, 1),
    };

    public IReadOnlyList<ParameterDescriptor> Parameters { get; } = new[]
    {
        new ParameterDescriptor("value", PortKind.Data, false, null, "Value", null, ParameterEditor.Multiline,
            null, null, null, null, null, false, false, true),
        new ParameterDescriptor("label", PortKind.Data, false, null, "Label", null, ParameterEditor.Text,
            null, null, null, null, null, false, false, true),
    };

    public Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct)
    {
        // A missing parameter and a null value both emit an empty string, never null.
        string value = input.Parameters.TryGetValue("value", out var v) ? v ?? "" : "";
        // The port name here must match the "value" output declared in Outputs.
        return Task.FromResult(NodeResult.Emit("value", value));
    }
}
