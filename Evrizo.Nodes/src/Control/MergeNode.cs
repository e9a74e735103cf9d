/*
 * Builds a merge node whose input ports, activation rule and merge mode all come from the
 * inputCount, policy and gatherBy parameters rather than being fixed. ResolveInputs turns those
 * parameters into the port list, ActivationFor wraps the port names in AnyOf or AllOf, and
 * ResolveMergeMode maps the same parameters onto MergeMode. ExecuteAsync recomputes the ports and
 * emits their payloads as one list. The static helpers supply the fallbacks, so every path reads a
 * missing or malformed parameter the same way.
 */
using System.Globalization;
using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Control;

/// <summary>
/// Joins branches:
/// <list type="bullet">
/// <item><term>blocking</term><description><c>AllOf</c> activation; <c>out</c> is a JSON <b>array</b> in input port order.</description></item>
/// <item><term>nonBlocking</term><description><c>AnyOf</c> activation; fires without waiting for the other inputs.</description></item>
/// <item><term>parts</term><description>a single input port <c>in1</c> with <c>AnyOf</c> activation; gathered parts.</description></item>
/// </list>
/// </summary>
public sealed class MergeNode : INode, IDynamicPorts, IOwnerInlineMerge
{
    /// <summary>Node type identifier.</summary>
    public const string TypeId = "merge.join";

    /// <summary>Minimum count of input ports; smaller values are clamped up.</summary>
    public const int MinInputs = 2;

    /// <summary>Maximum count of input ports; larger values are clamped down.</summary>
    public const int MaxInputs = 64;

    public NodeDescriptor Descriptor { get; }
    public IReadOnlyList<PortDescriptor> Outputs { get; }
    public IReadOnlyList<ParameterDescriptor> Parameters { get; }

    /// <summary>Ports for default parameters (used for tools and tests without a graph context).</summary>
    public IReadOnlyList<PortDescriptor> Inputs => ResolveInputs(Defaults);

    public MergeNode()
    {
        Descriptor = new NodeDescriptor(
            TypeId, "Merge",
            "Joins branches: blocking ordered list, non-blocking forward, or gather scattered parts.",
            "Logic", Icon: "merge");
        Outputs = new PortDescriptor[]
        {
            new("out", PortKind.Json),
        };
        Parameters = new ParameterDescriptor[]
        {
            new("inputCount", PortKind.Text, false, "2", Label: "Inputs",
                Editor: ParameterEditor.Number,
                VisibleWhen: new VisibilityRule("gatherBy", new[] { "ports" })),
            new("policy", PortKind.Text, false, "blocking", Label: "Policy",
                Editor: ParameterEditor.Dropdown, Options: new[] { "blocking", "nonBlocking" },
                VisibleWhen: new VisibilityRule("gatherBy", new[] { "ports" })),
            new("gatherBy", PortKind.Text, false, "ports", Label: "Gather by",
                Editor: ParameterEditor.Dropdown, Options: new[] { "ports", "parts" }),
        };
    }

    /// <summary>
    /// With gatherBy "parts" the count is ignored and only in1 exists; otherwise ports are numbered
    /// from 1, so inputCount "3" yields in1, in2, in3, and a count of 100 is clamped to 64 ports.
    /// </summary>
    public IReadOnlyList<PortDescriptor> ResolveInputs(IReadOnlyDictionary<string, string> parameters)
    {
        if (GatherByParts(parameters))
        {
            return new[] { new PortDescriptor("in1", PortKind.Json, Required: true, MaxConnections: 1) };
        }
        int count = InputCount(parameters);
        var result = new List<PortDescriptor>(count);
        for (int i = 1; i <= count; i++)
        {
            result.Add(new PortDescriptor($"in{i}", PortKind.Json, Required: true, MaxConnections: 1));
        }
        return result;
    }

    public ActivationPolicy ActivationFor(IReadOnlyList<PortDescriptor> inputs,
        IReadOnlyDictionary<string, string> parameters)
    {
        var names = inputs.Select(p => p.Name).ToArray();
        // Any policy text other than exactly "blocking" falls to AnyOf here, so the node fires as
        // soon as one port has data; only blocking with gatherBy ports waits for every port.
        if (GatherByParts(parameters) || Policy(parameters) != "blocking")
        {
            return ActivationPolicy.AnyOf(names);
        }
        return ActivationPolicy.AllOf(names);
    }

    /// <summary>
    /// Ports are resolved again from this run's parameters instead of being read from Inputs, so
    /// the emitted list has one entry per current port, in port-number order.
    /// </summary>
    public Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct)
    {
        var inputs = ResolveInputs(input.Parameters);
        var array = inputs.Select(p => input.Payload(p.Name)).ToList();
        return Task.FromResult(NodeResult.Emit("out", array));
    }

    /// <inheritdoc />
    public MergeMode ResolveMergeMode(IReadOnlyDictionary<string, string> parameters)
    {
        // Gathering takes precedence over policy, matching the single-port layout that
        // ResolveInputs produces for parts.
        if (GatherByParts(parameters))
        {
            return MergeMode.Gather;
        }
        return Policy(parameters) == "nonBlocking" ? MergeMode.NonBlocking : MergeMode.Blocking;
    }

    /// <summary>
    /// The comparison is exact and case-sensitive, so "Parts" and a missing value both mean
    /// gathering by ports.
    /// </summary>
    public static bool GatherByParts(IReadOnlyDictionary<string, string> parameters) =>
        (parameters.GetValueOrDefault("gatherBy") ?? "ports") == "parts";

    public static string Policy(IReadOnlyDictionary<string, string> parameters) =>
        parameters.GetValueOrDefault("policy") ?? "blocking";

    /// <summary>
    /// Parsing uses the invariant culture; a missing or non-numeric value gives 2, and "-5" parses
    /// but is clamped up to 2.
    /// </summary>
    public static int InputCount(IReadOnlyDictionary<string, string> parameters)
    {
        if (!parameters.TryGetValue("inputCount", out var raw) ||
            !int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
        {
            return MinInputs;
        }
        return Math.Clamp(n, MinInputs, MaxInputs);
    }

    /// <summary>
    /// Backs the parameterless Inputs property, which therefore reports in1 and in2.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Defaults = new Dictionary<string, string>
    {
        ["inputCount"] = "2",
        ["policy"] = "blocking",
        ["gatherBy"] = "ports",
    };
}
