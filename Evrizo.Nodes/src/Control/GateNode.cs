using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Control;

/// <summary>Routes an incoming payload to one of two outputs based on whether a
/// second, separate predicate input satisfies a configurable condition. Unlike
/// the <see cref="IfNode"/>, which inspects the payload itself, this node treats
/// the payload as opaque — the condition comes from an upstream node wired into
/// the dedicated "predicate" port. The payload itself always flows through
/// unchanged on whichever output fires.</summary>
public sealed class GateNode : INode
{
    public NodeDescriptor Descriptor { get; } = new(
        Type: "control.gate", DisplayName: "Gate",
        Description: "Routes a payload to one of two outputs by a condition on a separate predicate input.",
        Category: "Logic", Icon: "gate");

    public IReadOnlyList<PortDescriptor> Inputs { get; } = new[]
    {
        new PortDescriptor("in", PortKind.Data, Required: true),
        new PortDescriptor("predicate", PortKind.Data, Required: true),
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

    public IReadOnlyList<string> RoutingOutputs { get; } = new[] { "true", "false" };

    public Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct)
    {
        // Both ports must be connected, because a missing predicate would read as null and send
        // every payload to the false output.
        if (!input.HasInput("in") || !input.HasInput("predicate"))
        {
            return Task.FromResult(NodeResult.Failure(
                "control.gate requires both 'in' and 'predicate' to be connected."));
        }

        var op = input.Parameters.GetValueOrDefault("operator") ?? "";
        var compareTo = input.Parameters.GetValueOrDefault("compareTo") ?? "";
        // Only the predicate is evaluated; the payload is never stringified and passes through as
        // the original object.
        var predicateValue = input.Payload("predicate")?.ToString();
        var payload = input.Payload("in");

        var result = ConditionOperators.Evaluate(op, predicateValue, compareTo);
        if (result is null) return Task.FromResult(NodeResult.Failure($"unknown operator '{op}'."));

        // Any metadata on the incoming payload is dropped, since the message starts with empty
        // metadata.
        var message = new Message(payload, MessageMetadata.Empty);
        // Both keys are always present, the losing output with an empty list, so exactly one
        // message is emitted per run.
        var routed = new Dictionary<string, IReadOnlyList<Message>>
        {
            ["true"] = result.Value ? new[] { message } : Array.Empty<Message>(),
            ["false"] = result.Value ? Array.Empty<Message>() : new[] { message },
        };
        return Task.FromResult(NodeResult.Of(routed));
    }
}
