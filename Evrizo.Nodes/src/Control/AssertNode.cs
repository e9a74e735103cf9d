/*
 * Checks a condition on the stringified input and then either forwards the input unchanged on
 * "out" or fails the run. ExecuteAsync reads the operator, compareTo and sense parameters and
 * checks sense first. It then hands the comparison to ConditionOperators.Evaluate and flips the
 * outcome when sense is requireThat. BuildMessage runs only on the failing path, to produce the
 * failure reason.
 */
using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Control;

/// <summary>Fails the run when a condition on its input holds (<c>failWhen</c>) or
/// does not hold (<c>requireThat</c>). On pass it forwards the input unchanged;
/// on fail the run faults with the configured message.</summary>
public sealed class AssertNode : INode
{
    public NodeDescriptor Descriptor { get; } = new(
        Type: "logic.assert", DisplayName: "Assert",
        Description: "Fails the run when a condition on the input holds (or does not).",
        Category: "Logic", Icon: "if");

    public IReadOnlyList<PortDescriptor> Inputs { get; } = new[]
    {
        new PortDescriptor("in", PortKind.Data, Required: true),
    };
    public IReadOnlyList<PortDescriptor> Outputs { get; } = new[]
    {
        new PortDescriptor("out", PortKind.Data, Required: true),
    };

    public IReadOnlyList<ParameterDescriptor> Parameters { get; } = new[]
    {
        new ParameterDescriptor("operator", PortKind.Text, false, "isNotEmpty", "Condition",
            Editor: ParameterEditor.Dropdown, Options: ConditionOperators.All),
        new ParameterDescriptor("compareTo", PortKind.Text, false, "", "Compare to",
            VisibleWhen: new VisibilityRule("operator", new[] { "equals", "notEquals", "contains" })),
        new ParameterDescriptor("sense", PortKind.Text, false, "failWhen", "Sense",
            Editor: ParameterEditor.Dropdown, Options: new[] { "failWhen", "requireThat" }),
        new ParameterDescriptor("message", PortKind.Text, false, "", "Failure message",
            "Used as the run-failure reason. {value} is replaced with the input.", ParameterEditor.Multiline),
    };

    public Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct)
    {
        // An operator missing from the dictionary becomes "", which Evaluate does not recognise,
        // so the node fails with "unknown operator ''".
        var op = input.Parameters.GetValueOrDefault("operator") ?? "";
        var compareTo = input.Parameters.GetValueOrDefault("compareTo") ?? "";
        // Any sense other than these two exact, case-sensitive strings is rejected below, before
        // the operator is even looked at.
        var sense = input.Parameters.GetValueOrDefault("sense") ?? "failWhen";
        var payload = input.Payload("in");

        if (sense != "failWhen" && sense != "requireThat")
            return Task.FromResult(NodeResult.Failure($"sense must be failWhen or requireThat, got '{sense}'."));

        // A null payload is passed as null, which isEmpty counts as empty and equals never
        // matches.
        var result = ConditionOperators.Evaluate(op, payload?.ToString(), compareTo);
        if (result is null) return Task.FromResult(NodeResult.Failure($"unknown operator '{op}'."));

        // With isNotEmpty and payload "abc", the result is true: failWhen fails the run, while
        // requireThat passes and forwards "abc".
        var failed = sense == "requireThat" ? !result.Value : result.Value;
        if (failed)
            return Task.FromResult(NodeResult.Failure(BuildMessage(input, op, compareTo, sense, payload)));
        return Task.FromResult(NodeResult.Emit("out", payload));
    }

    private static string BuildMessage(NodeExecutionInput input, string op, string compareTo, string sense, object? payload)
    {
        var custom = input.Parameters.GetValueOrDefault("message");
        // With no custom text, failWhen, equals and compareTo "ok" give "assertion failed:
        // failWhen equals 'ok'". An empty compareTo drops the quoted suffix.
        var message = string.IsNullOrWhiteSpace(custom)
            ? "assertion failed: " + sense + " " + op + (compareTo.Length > 0 ? " '" + compareTo + "'" : "")
            : custom;
        // The substitution also runs on the default text, so a compareTo containing {value} is
        // replaced too. A null payload substitutes an empty string.
        return message.Replace("{value}", payload?.ToString() ?? "");
    }
}
