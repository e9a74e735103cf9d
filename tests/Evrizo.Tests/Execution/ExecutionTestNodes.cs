using Evrizo.Core.Abstractions;
using Evrizo.Core.Registry;

namespace Evrizo.Tests.Execution;

/// <summary>
/// Small nodes for engine tests: t.const (emits its "value"), t.upper (upper-cases "in"),
/// t.branch (routes "in" to "yes" when it is "yes", else to "no"), t.fail, t.wait (waits until
/// cancelled), t.loop (a looper over "n" iterations), the built-in delay and the trigger source t.manual.
/// </summary>
internal static class ExecutionTestNodes
{
    public static NodeRegistry Registry()
    {
        var registry = new NodeRegistry();
        // The Graph helper in the executor tests sets "value" for every type except t.loop and
        // delay.
        Add(registry, "t.const", [], ["out"], (i, _) => NodeResult.Emit("out", i.Parameters["value"]), "value");
        // The cast assumes a string payload. Since every input is required, "in" is present when
        // the node runs.
        Add(registry, "t.upper", ["in"], ["out"], (i, _) => NodeResult.Emit("out", ((string)i.Payload("in")!).ToUpperInvariant()));
        Add(registry, "t.fail", ["in"], ["out"], (_, _) => NodeResult.Failure("boom"));
        // The delay never ends on its own. Wait(ct) blocks until the run is cancelled and then
        // throws OperationCanceledException.
        Add(registry, "t.wait", ["in"], ["out"], (_, ct) => { Task.Delay(Timeout.Infinite, ct).Wait(ct); return NodeResult.None; });
        registry.Register(new Factory(() => new BranchNode()));
        registry.Register(new Factory(() => new LoopNode()));
        registry.Register(new Factory(() => new Evrizo.Nodes.Control.DelayNode()));
        return registry;
    }

    public static TriggerSourceRegistry Sources()
    {
        var sources = new TriggerSourceRegistry();
        sources.Register(new ManualSourceFactory());
        return sources;
    }

    private static void Add(NodeRegistry registry, string type, string[] inputs, string[] outputs,
        Func<NodeExecutionInput, CancellationToken, NodeResult> run, params string[] parameters) =>
        registry.Register(new Factory(() => new FuncNode(type, inputs, outputs, parameters, run)));

    private sealed class Factory(Func<INode> create) : INodeFactory
    {
        /// <summary>
        /// create() is called on every read, so each Definition comes from a new node.
        /// </summary>
        public NodeDefinition Definition => NodeDefinition.FromNode(create());
        public INode Create() => create();
    }

    private class FuncNode(string type, string[] inputs, string[] outputs, string[] parameters,
        Func<NodeExecutionInput, CancellationToken, NodeResult> run) : INode
    {
        public NodeDescriptor Descriptor { get; } = new(type, type, "", "Test");
        public IReadOnlyList<PortDescriptor> Inputs { get; } = inputs.Select(p => new PortDescriptor(p, PortKind.Text, Required: true)).ToList();
        public IReadOnlyList<PortDescriptor> Outputs { get; } = outputs.Select(p => new PortDescriptor(p, PortKind.Text)).ToList();
        public IReadOnlyList<ParameterDescriptor> Parameters { get; } = parameters.Select(p => new ParameterDescriptor(p, PortKind.Text)).ToList();
        /// <summary>
        /// If ct is already cancelled, the delegate never starts and the task ends cancelled.
        /// </summary>
        public Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct) => Task.Run(() => run(input, ct), ct);
    }

    /// <summary>
    /// Listing INode again re-implements it, so the RoutingOutputs declared here takes part in the
    /// interface mapping; FuncNode declares none.
    /// </summary>
    private sealed class BranchNode() : FuncNode("t.branch", ["in"], ["yes", "no"], [],
        (i, _) => NodeResult.Emit((string?)i.Payload("in") == "yes" ? "yes" : "no", i.Payload("in"))), INode
    {
        public IReadOnlyList<string> RoutingOutputs { get; } = ["yes", "no"];
    }

    private sealed class LoopNode : INode
    {
        public NodeDescriptor Descriptor { get; } = new("t.loop", "Loop", "", "Test");
        /// <summary>
        /// "feedback" is the port that a back edge from the loop body targets.
        /// </summary>
        public IReadOnlyList<PortDescriptor> Inputs { get; } = [new("in", PortKind.Text), new("feedback", PortKind.Text, AcceptsBackEdge: true)];
        public IReadOnlyList<PortDescriptor> Outputs { get; } = [new("loop", PortKind.Text), new("done", PortKind.Text)];
        public IReadOnlyList<ParameterDescriptor> Parameters { get; } = [new("n", PortKind.Text)];
        /// <summary>
        /// A message on either "in" or "feedback" is enough to activate the node.
        /// </summary>
        public ActivationPolicy ActivationFor(IReadOnlyList<PortDescriptor> inputs, IReadOnlyDictionary<string, string> parameters) =>
            ActivationPolicy.AnyOf("in", "feedback");
        public Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct) => Task.FromResult(NodeResult.None);
    }

    private sealed class ManualSourceFactory : ITriggerSourceFactory
    {
        public NodeDefinition Definition { get; } = NodeDefinition.FromSource(new ManualSource());
        public ITriggerSource Create() => new ManualSource();
    }

    /// <summary>Emits "tick" each time its manual trigger is fired, until stopped.</summary>
    private sealed class ManualSource : ITriggerSource
    {
        public NodeDescriptor Descriptor { get; } = new("t.manual", "Manual", "", "Test");
        public IReadOnlyList<PortDescriptor> Outputs { get; } = [new("out", PortKind.Text)];
        public IReadOnlyList<ParameterDescriptor> Parameters { get; } = [];

        public async Task RunAsync(ITriggerSink sink, TriggerRunContext ctx, CancellationToken ct)
        {
            // The loop ends only when the gate wait is cancelled and throws.
            while (true)
            {
                // Each release of the gate emits exactly one "tick".
                await ctx.Gate.WaitAsync(ct);
                sink.Emit(new Message("tick"));
            }
        }
    }
}
