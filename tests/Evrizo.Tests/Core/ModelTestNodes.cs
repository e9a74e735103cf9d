using Evrizo.Core.Abstractions;
using Evrizo.Core.Registry;

namespace Evrizo.Tests.Core;

/// <summary>A registry of one node type, "test.step": input "in", output "out", parameter "text".</summary>
internal static class ModelTestNodes
{
    /// <summary>
    /// Each call builds a new registry, so tests never share registrations.
    /// </summary>
    public static NodeRegistry Registry()
    {
        var registry = new NodeRegistry();
        registry.Register(new StepFactory());
        return registry;
    }

    private sealed class StepFactory : INodeFactory
    {
        /// <summary>
        /// Every read of Definition builds it from a new node.
        /// </summary>
        public NodeDefinition Definition => NodeDefinition.FromNode(new StepNode());
        public INode Create() => new StepNode();
    }

    private sealed class StepNode : INode
    {
        public NodeDescriptor Descriptor { get; } = new("test.step", "Step", "", "Test");
        public IReadOnlyList<PortDescriptor> Inputs { get; } = [new("in", PortKind.Text)];
        public IReadOnlyList<PortDescriptor> Outputs { get; } = [new("out", PortKind.Text)];
        public IReadOnlyList<ParameterDescriptor> Parameters { get; } = [new("text", PortKind.Text)];

        /// <summary>
        /// Throwing makes any test that runs a node fail loudly.
        /// </summary>
        public Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct) =>
            throw new NotSupportedException("model tests never run nodes");
    }
}
