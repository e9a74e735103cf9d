/*
 * A source node with no input ports that, when executed, reads its "value" parameter and emits it
 * as a string on its single "value" output port. ExecuteAsync reads only the "value" parameter,
 * not "label", and returns an already-completed task without awaiting anything.
 */
using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Input;

// input.* nodes emit a constant or a user-provided value.

public sealed class InputValueNode : INode
{
    public NodeDescriptor Descriptor { get; } = new(
        "input.value",
        "Value",
        "Emits a constant or variable value on its output port.",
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
        // NodeResult.Emit names the "value" output port declared in Outputs, so the two names must
        // stay in step or the value is emitted under a port the node does not declare.
        return Task.FromResult(NodeResult.Emit("value", value));
    }
}
