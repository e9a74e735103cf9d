/*
 * Gathers values arriving on the flow's result inputs into one "result" output. The input ports
 * come from the parameters. With shape "list" they are positional ports in1..inN. With any other
 * shape, each required variable parsed from "fields" gets a port. ActivationFor maps policy "any"
 * to optional activation and every other policy value to requiring all inputs. ExecuteAsync
 * rebuilds the same ports from the run's parameters. Under "any" it wraps the first port that
 * received input. Otherwise it collects every payload into a dictionary keyed by port name (shape
 * "object") or into a list.
 */
using System.Globalization;
using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Flow;

/// <summary>Aggregates values produced by the selected lanes into the flow's official result.</summary>
public sealed class FlowResultNode : INode, IFlowResult, IDynamicPorts
{
    /// <summary>Registry type id.</summary>
    public const string TypeId = "flow.result";
    /// <summary>Maximum generated inputs in positional mode.</summary>
    public const int MaxInputs = 64;
    /// <summary>
    /// Used only by the Inputs property; two fields-mode defaults give a single "value" port.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Defaults = new Dictionary<string, string>
    {
        ["policy"] = "all",
        ["shape"] = "object",
        ["fields"] = "value",
        ["inputCount"] = "2",
    };
    /// <inheritdoc />
    public NodeDescriptor Descriptor { get; } = new(TypeId, "Flow Result", "Aggregates the flow's single official result.", "Output", "output");

    /// <inheritdoc />
    public IReadOnlyList<PortDescriptor> Outputs { get; } = [new("result", PortKind.Data, true, 1, false, 1)];

    /// <inheritdoc />
    public IReadOnlyList<ParameterDescriptor> Parameters { get; } = [
        new("policy", PortKind.Text, false, "all", "Policy", Editor: ParameterEditor.Dropdown, Options: ["all", "any"]),
        new("shape", PortKind.Text, false, "object", null, null, default, null, null, null, null, null, false, true, true),
        new("fields", PortKind.Text, false, "value", "Parameters", "Named values accepted through individual typed input ports.", ParameterEditor.Multiline, null, null, null, null, null, false, false, false),
        new("inputCount", PortKind.Text, false, "2", null, null, default, null, null, null, null, null, false, true, true)];

    /// <inheritdoc />
    public IReadOnlyList<PortDescriptor> Inputs => ResolveInputs(Defaults);

    /// <inheritdoc />
    public IReadOnlyList<PortDescriptor> ResolveInputs(IReadOnlyDictionary<string, string> parameters)
    {
        if (Shape(parameters) == "list")
        {
            // InputCount clamps the parsed count to 1..64 and falls back to 1 when the key is
            // missing or not an integer: "100" gives in1..in64, "0" or "abc" gives in1 alone.
            return Enumerable.Range(1, InputCount(parameters)).Select(i => new PortDescriptor($"in{i}", PortKind.Data, true, 1, false)).ToList();
        }

        var inputs = new List<PortDescriptor>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var line in FlowInputNode.Lines(parameters.GetValueOrDefault("fields")))
        {
            // Variables that are not required get no input port. A name that appears twice gets a
            // port only once.
            if (FlowPortVariable.TryParse(line, out var variable) && variable.Required && seen.Add(variable.Name))
            {
                inputs.Add(new PortDescriptor(variable.Name, variable.Kind, true, 1, false, 0));
            }
        }

        return inputs;
    }

    /// <inheritdoc />
    public ActivationPolicy ActivationFor(IReadOnlyList<PortDescriptor> inputs, IReadOnlyDictionary<string, string> parameters)
    {
        var names = inputs.Select(port => port.Name).ToArray();
        return Policy(parameters) == "any" ? ActivationPolicy.AllOfOptional(names) : ActivationPolicy.AllOf(names);
    }

    /// <inheritdoc />
    public Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct)
    {
        // Ports are resolved from this run's parameters, not the defaults, so names and order
        // match the ports ActivationFor was given.
        var ports = ResolveInputs(input.Parameters);
        if (Policy(input.Parameters) == "any")
        {
            // Ports are checked in declaration order, so if in1 and in2 both carry values, in1 is
            // chosen.
            var selected = ports.FirstOrDefault(port => input.HasInput(port.Name));
            if (selected is null)
            {
                return Task.FromResult(NodeResult.Failure("no result branch produced a value"));
            }

            // Under "object" the result is a one-entry dictionary keyed by the chosen port's name.
            // Any other shape gives a one-element list.
            object wrapped = Shape(input.Parameters) == "object" ? new Dictionary<string, object?> { [selected.Name] = input.Payload(selected.Name) } : new List<object?> { input.Payload(selected.Name) };
            return Task.FromResult(NodeResult.Emit("result", wrapped));
        }

        // Port names are unique in both modes, so the ordinal dictionary never sees a duplicate
        // key. A shape other than "list" or "object" builds ports from fields but still emits a
        // list.
        object value = Shape(input.Parameters) == "object" ? ports.ToDictionary(port => port.Name, port => input.Payload(port.Name), StringComparer.Ordinal) : ports.Select(port => input.Payload(port.Name)).ToList();
        return Task.FromResult(NodeResult.Emit("result", value));
    }

    /// <summary>Normalized <c>policy</c> parameter.</summary>
    public static string Policy(IReadOnlyDictionary<string, string> parameters) => parameters.GetValueOrDefault("policy") ?? "all";
    /// <summary>Normalized <c>shape</c> parameter.</summary>
    public static string Shape(IReadOnlyDictionary<string, string> parameters) => parameters.GetValueOrDefault("shape") ?? "object";
    /// <summary>Configured positional input count, bounded to the supported range.</summary>
    public static int InputCount(IReadOnlyDictionary<string, string> parameters) => parameters.TryGetValue("inputCount", out var text) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var count) ? Math.Clamp(count, 1, MaxInputs) : 1;
}
