/*
 * Sends its input to either the "true" or the "false" port, according to a condition on the
 * input's own stringified payload, which ConditionOperators.Evaluate checks. Every successful
 * result carries both ports: one holds a single message wrapping the payload and the other is
 * empty.
 */
using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Control;

/// <summary>Routes its input to one of two output ports based on a condition.</summary>
public sealed class IfNode : INode
{
    public NodeDescriptor Descriptor { get; } = new(
        Type: "control.if", DisplayName: "If", Description: "Routes the input to one of two outputs by a condition.",
        Category: "Logic", Icon: "if");

    public IReadOnlyList<PortDescriptor> Inputs { get; } = new[]
    {
        new PortDescriptor("in", PortKind.Data, Required: true),
    };
    public IReadOnlyList<PortDescriptor> Outputs { get; } = new[]
    {
        new PortDescriptor("true", PortKind.Data, Required: true),
        new PortDescriptor("false", PortKind.Data, Required: true),
    };

    public IReadOnlyList<ParameterDescriptor> Parameters { get; } = new[]
    {
        new ParameterDescriptor("operator", PortKind.Text, false, "isNotEmpty", "Condition",
            Editor: ParameterEditor.Dropdown, Options: ConditionOperators.All),
        new ParameterDescriptor("compareTo", PortKind.Text, false, "", "Compare to",
            VisibleWhen: new VisibilityRule("operator", new[] { "equals", "notEquals", "contains" })),
    };

    /// <summary>
    /// These are the same two keys that ExecuteAsync fills in its routed result.
    /// </summary>
    public IReadOnlyList<string> RoutingOutputs { get; } = new[] { "true", "false" };

    public Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct)
    {
        var op = input.Parameters.GetValueOrDefault("operator") ?? "";
        var compareTo = input.Parameters.GetValueOrDefault("compareTo") ?? "";
        var payload = input.Payload("in");
        // A null payload stays null here. So equals with an empty compareTo yields false and takes
        // the "false" branch, while isEmpty yields true.
        var value = payload?.ToString();

        var result = ConditionOperators.Evaluate(op, value, compareTo);
        // An unknown operator fails the run instead of defaulting to either branch.
        if (result is null) return Task.FromResult(NodeResult.Failure($"unknown operator '{op}'."));

        var message = new Message(payload, MessageMetadata.Empty);
        // Both keys are always present. For example, a true result maps "true" to [message] and
        // "false" to an empty array.
        var routed = new Dictionary<string, IReadOnlyList<Message>>
        {
            ["true"] = result.Value ? new[] { message } : Array.Empty<Message>(),
            ["false"] = result.Value ? Array.Empty<Message>() : new[] { message },
        };
        return Task.FromResult(NodeResult.Of(routed));
    }
}
