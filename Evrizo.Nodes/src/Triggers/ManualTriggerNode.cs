/*
 * Emits a user-set value each time a manual signal arrives. The factory builds its definition from
 * one node and returns a fresh node per Create, and RunAsync repeats wait-then-emit until
 * cancelled.
 */
using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Triggers;

public sealed class ManualTriggerNode : ITriggerSource
{
    public NodeDescriptor Descriptor { get; } = new("trigger.manual", "Manual Trigger",
        "Emits a value on a user/CLI signal.", "Triggers", "play");

    public IReadOnlyList<PortDescriptor> Outputs { get; } =
        [new("value", PortKind.Data)];

    public IReadOnlyList<ParameterDescriptor> Parameters { get; } =
    [
        new("value", PortKind.Data, false, "", "Value",
            Editor: ParameterEditor.Multiline),
        new("label", PortKind.Data, false, "", "Label"),
    ];

    public async Task RunAsync(ITriggerSink sink, TriggerRunContext ctx, CancellationToken ct)
    {
        // Read once before the loop, so every emission carries the same text; a missing value
        // becomes an empty string.
        var value = ctx.Parameters.GetValueOrDefault("value") ?? "";
        while (!ct.IsCancellationRequested)
        {
            // Each completed wait produces exactly one message.
            await ctx.Gate.WaitAsync(ct).ConfigureAwait(false); // wait for the user/CLI signal
            sink.Emit(new Message(value));
        }
    }
}

public sealed class ManualTriggerSourceFactory : ITriggerSourceFactory
{
    public NodeDefinition Definition { get; } = NodeDefinition.FromSource(new ManualTriggerNode());
    public ITriggerSource Create() => new ManualTriggerNode();
}
