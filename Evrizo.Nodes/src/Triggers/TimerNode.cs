/*
 * Emits a message after a parsed delay, either repeatedly or only once. RunAsync throws up front
 * on an unparsable interval, then alternates a clock delay with an emission until cancelled, and
 * the factory returns a fresh node per Create.
 */
using System.Globalization;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Execution;

namespace Evrizo.Nodes.Triggers;

public sealed class TimerNode : ITriggerSource
{
    public NodeDescriptor Descriptor { get; } = new("trigger.timer", "Timer",
        "Emits on an interval or once after a delay.", "Triggers", "clock");

    public IReadOnlyList<PortDescriptor> Outputs { get; } =
        [new("tick", PortKind.Data)];

    public IReadOnlyList<ParameterDescriptor> Parameters { get; } =
    [
        new("interval", PortKind.Data, false, "5s", "Interval"),
        new("mode", PortKind.Data, false, "interval", "Mode",
            Editor: ParameterEditor.Dropdown, Options: ["interval", "once"]),
        new("payload", PortKind.Data, false, "", "Payload"),
    ];

    public async Task RunAsync(ITriggerSink sink, TriggerRunContext ctx, CancellationToken ct)
    {
        if (!DurationParser.TryParse(ctx.Parameters.GetValueOrDefault("interval"), out var interval))
            throw new InvalidOperationException($"Timer '{ctx.NodeId}': invalid interval '{ctx.Parameters.GetValueOrDefault("interval")}'.");

        // Only the exact lowercase string "once" selects single-shot mode; any other value,
        // including a missing one, keeps looping.
        var once = ctx.Parameters.GetValueOrDefault("mode") == "once";
        do
        {
            // The delay runs before the emit, so the first tick comes one interval after start,
            // not immediately.
            await ctx.Clock.Delay(interval, ct).ConfigureAwait(false);
            var payload = ctx.Parameters.GetValueOrDefault("payload");
            // The payload is re-read on every tick; when it is empty, the body is the clock's
            // current UTC time in round-trip ISO 8601 format.
            var body = string.IsNullOrEmpty(payload) ? ctx.Clock.UtcNow.ToString("O", CultureInfo.InvariantCulture) : payload;
            sink.Emit(new Message(body));
        } while (!once && !ct.IsCancellationRequested);
    }
}

public sealed class TimerSourceFactory : ITriggerSourceFactory
{
    public NodeDefinition Definition { get; } = NodeDefinition.FromSource(new TimerNode());
    public ITriggerSource Create() => new TimerNode();
}
