/*
 * Defines a node that ends a named scope. It reads and trims the closesScope parameter and fails
 * if it is blank; otherwise it emits the scope id on its out port with a ScopeOp.Close attached to
 * the result.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Evrizo.Core.Abstractions;
using Evrizo.Nodes.Internal;

namespace Evrizo.Nodes.Scopes;

/// <summary>
/// Closes the scope opened by the paired <see cref="ProcessStartNode"/>,
/// carrying only a <see cref="ScopeOp.Close"/>.
/// </summary>
public sealed class ProcessKillNode : INode, INonReplayable
{
    public NodeDescriptor Descriptor { get; } = new(
        "process.kill", "End Process (scope)",
        "Closes the scope opened by the paired process.start, guaranteeing teardown of the started process.",
        "Scopes", "process-kill");
    public IReadOnlyList<PortDescriptor> Inputs { get; } = new List<PortDescriptor>
    {
        new("in", PortKind.Execution, Required: true)
    };
    public IReadOnlyList<PortDescriptor> Outputs { get; } = new List<PortDescriptor>
    {
        new("out", PortKind.Execution, Required: true, 1, false, 1)
    };
    public IReadOnlyList<ParameterDescriptor> Parameters { get; } = new List<ParameterDescriptor>
    {
        new("closesScope", PortKind.Text, Required: true, Label: "Closes scope id")
    };

    public async Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct)
    {
        // Nothing is actually awaited in this method; this line only gives the async method an
        // await.
        await Task.CompletedTask;
        // A missing parameter becomes an empty string and surrounding spaces are removed, so null,
        // empty and whitespace-only values all hit the failure below. ProcessStartNode trims
        // scopeId the same way.
        var closesScope = (input.Param("closesScope") ?? "").Trim();
        if (string.IsNullOrWhiteSpace(closesScope))
            return NodeResult.Failure("closesScope is required");
        var close = new ScopeOp.Close(closesScope);
        return NodeResult.Emit("out", closesScope) with
        {
            ScopeOp = close
        };
    }
}
