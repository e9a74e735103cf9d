using System.Globalization;
using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Control;

/// <summary>Forwards the first non-empty input among a configurable number of data
/// inputs (<c>in1…inN</c>).</summary>
public sealed class CoalesceNode : INode, IDynamicPorts
{
    /// <summary>Two data inputs is the meaningful minimum.</summary>
    public const int MinInputs = 2;

    /// <summary>An arbitrary ceiling to keep a typo from materialising an enormous
    /// port list in the studio.</summary>
    public const int MaxInputs = 64;

    public NodeDescriptor Descriptor { get; } = new(
        Type: "logic.coalesce", DisplayName: "Coalesce",
        Description: "Forwards the first arriving input (lowest-index non-empty) — primary-or-fallback for mutually-exclusive branches.",
        Category: "Logic", Icon: "merge");

    // Declared so workflow validation sees a consistent (if minimum-size) set;
    // ResolveInputs/ActivationFor use the parameterized set.
    public IReadOnlyList<PortDescriptor> Inputs => ResolveInputs(Defaults);

    /// <summary>
    /// Ports are always named in1 through inN with no gaps, and ExecuteAsync relies on the same
    /// naming and count.
    /// </summary>
    public IReadOnlyList<PortDescriptor> ResolveInputs(IReadOnlyDictionary<string, string> parameters)
    {
        // Clamped, so a count of 0 or 500 still yields 2 or 64 ports.
        int count = InputCount(parameters);
        var ports = new List<PortDescriptor>(count);
        for (int i = 1; i <= count; i++)
            ports.Add(new PortDescriptor($"in{i}", PortKind.Data, Required: false));
        return ports;
    }

    /// <summary>
    /// The node activates on any one input, so ExecuteAsync may run while the other inputs are
    /// still unconnected or empty.
    /// </summary>
    public ActivationPolicy ActivationFor(IReadOnlyList<PortDescriptor> inputs, IReadOnlyDictionary<string, string> parameters)
        => ActivationPolicy.AnyOf(inputs.Select(p => p.Name).ToArray());

    public IReadOnlyList<PortDescriptor> Outputs { get; } = new[]
    {
        new PortDescriptor("out", PortKind.Data, Required: true),
    };

    public IReadOnlyList<ParameterDescriptor> Parameters { get; } = new[]
    {
        new ParameterDescriptor("inputCount", PortKind.Text, false, "2", "Inputs",
            Editor: ParameterEditor.NodeDetail),
    };

    public Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct)
    {
        // The count is recomputed from the same parameters as ResolveInputs so the loop visits
        // exactly the declared ports.
        int count = InputCount(input.Parameters);
        string? firstConnected = null;
        for (int i = 1; i <= count; i++)
        {
            string name = "in" + i;
            // Unconnected ports are skipped and never forwarded, even as the fallback.
            if (!input.HasInput(name)) continue;
            // Only the lowest-index connected port is remembered, so the empty-data fallback is
            // deterministic.
            firstConnected ??= name;
            if (!IsEmpty(input.Payload(name)))
                return Forward(input, name);
        }

        // No input carried data → forward the lowest-index connected input's payload
        // unchanged.
        if (firstConnected is not null) return Forward(input, firstConnected);

        // Nothing connected at all: no port to forward.
        return Task.FromResult(NodeResult.None);
    }

    private static Task<NodeResult> Forward(NodeExecutionInput input, string port)
        => Task.FromResult(NodeResult.Emit("out", input.Payload(port)));

    /// <summary>
    /// Whitespace-only strings count as empty; any non-string object, even an empty collection,
    /// counts as data.
    /// </summary>
    private static bool IsEmpty(object? payload)
        => payload is null || (payload is string s && string.IsNullOrWhiteSpace(s));

    /// <summary>The number of data inputs, clamped to [<see cref="MinInputs"/>,
    /// <see cref="MaxInputs"/>]; an absent or non-numeric value falls back to the
    /// minimum.</summary>
    public static int InputCount(IReadOnlyDictionary<string, string> parameters)
    {
        // Parsing uses the invariant culture so the count does not change with the host locale.
        if (!parameters.TryGetValue("inputCount", out var text)
            || !int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
        {
            return MinInputs;
        }
        return Math.Clamp(value, MinInputs, MaxInputs);
    }

    private static readonly IReadOnlyDictionary<string, string> Defaults =
        new Dictionary<string, string> { ["inputCount"] = MinInputs.ToString(CultureInfo.InvariantCulture) };
}
