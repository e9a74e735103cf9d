/*
 * Runs GraphExecutor on small graphs made of the test node types from ExecutionTestNodes, and
 * checks status, port values, skipped nodes and the recorded event stream. One helper turns
 * compact string specs into a GraphModel. Another runs it with default options while collecting
 * every event, under a ten-second limit so that a hung run fails the test instead of stalling. The
 * debug tests drive a DebugController alongside the executor: a breakpoint pauses the run until
 * Continue, and RunSingleAsync runs one node with given inputs.
 */
using Evrizo.Core.Debug;
using Evrizo.Core.Execution;
using Evrizo.Core.Graph;
using Xunit;

namespace Evrizo.Tests.Execution;

public class GraphExecutorTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly Evrizo.Core.Registry.NodeRegistry registry = ExecutionTestNodes.Registry();

    /// <summary>A graph of the given nodes ("id:type" or "id:type:value") and "from.port>to.port" connections.</summary>
    private GraphModel Graph(string[] nodes, params string[] connections)
    {
        var graph = new GraphModel(registry);
        foreach (var spec in nodes.Select(n => n.Split(':')))
        {
            var node = graph.AddNode(spec[1], 0, 0, spec[0]);
            // The optional third part sets a parameter chosen by type: 'l:t.loop:3' sets n to 3, a
            // delay gets duration, and any other type gets value.
            if (spec.Length > 2) node.SetParameter(spec[1] switch { "t.loop" => "n", "delay" => "duration", _ => "value" }, spec[2]);
        }
        // Splitting on both '>' and '.' turns "a.out>b.in" into a, out, b, in. A null from Connect
        // fails the test.
        foreach (var c in connections.Select(c => c.Split('>', '.')))
            Assert.NotNull(graph.Connect(c[0], c[1], c[2], c[3]));
        return graph;
    }

    private async Task<(ExecutionResult Result, List<ExecutionEvent> Events)> Run(GraphModel graph)
    {
        var executor = new GraphExecutor(registry);
        var events = new List<ExecutionEvent>();
        // The subscription is made before ExecuteAsync, so no early event is missed, and it is
        // disposed when the helper returns.
        using var sub = executor.Events.Subscribe(events.Add);
        var result = await executor.ExecuteAsync(graph, ExecutionOptions.Default, CancellationToken.None).WaitAsync(Wait);
        return (result, events);
    }

    [Fact]
    public async Task LinearFlowPassesAValueThrough()
    {
        var (result, events) = await Run(Graph(["a:t.const:hi", "b:t.upper"], "a.out>b.in"));

        Assert.Equal(ExecutionStatus.Success, result.Status);
        Assert.Equal("HI", result.PortValues[("b", "out")]);
        Assert.IsType<GraphCompleted>(events[^1]);
    }

    [Fact]
    public async Task EveryDelayReleasesItsMessage()
    {
        // On the real clock a timer can wake a moment before UtcNow reaches its deadline; the
        // delay must still fire then, or the run never ends.
        var delays = Enumerable.Range(0, 40).Select(i => $"d{i}:delay:{1 + i}ms").ToArray();
        // Adds forty delays of 1 to 40 ms, all fed from a; the text before ':' in each spec is the
        // target node id.
        var (result, _) = await Run(Graph(["a:t.const:hi", .. delays], delays.Select(d => $"a.out>{d[..d.IndexOf(':')]}.in").ToArray()));

        Assert.Equal(ExecutionStatus.Success, result.Status);
        // Node a is not counted because its id does not start with 'd', so all forty delays must
        // have produced output.
        Assert.Equal(40, result.PortValues.Keys.Count(k => k.Item2 == "out" && k.Item1.StartsWith('d')));
    }

    [Fact]
    public async Task BranchLeavesTheOtherSideSkipped()
    {
        var (result, _) = await Run(Graph(["a:t.const:yes", "br:t.branch", "y:t.upper", "n:t.upper", "after:t.upper"],
            "a.out>br.in", "br.yes>y.in", "br.no>n.in", "n.out>after.in"));

        Assert.Equal(ExecutionStatus.Success, result.Status);
        Assert.Equal("YES", result.PortValues[("y", "out")]);
        // The value "yes" goes out on the yes port, so n on the no side is skipped, and so is
        // after, which is fed only by n.
        Assert.Equal(["after", "n"], result.SkippedNodeIds!.Order());
    }

    [Fact]
    public async Task FailingNodeFailsTheRunWithItsError()
    {
        var (result, events) = await Run(Graph(["a:t.const:x", "f:t.fail", "b:t.upper"], "a.out>f.in", "f.out>b.in"));

        Assert.Equal(ExecutionStatus.Failed, result.Status);
        Assert.Equal("f", result.FailedNodeId);
        Assert.Equal("boom", result.Error);
        // b needs f's output, so it never starts once f has failed.
        Assert.DoesNotContain(events, e => e is NodeStarted { NodeId: "b" });

        // A delay with nothing wired into it fails before anything else is launched.
        var (unwired, _) = await Run(Graph(["d:delay:5ms", "end:t.upper"], "d.out>end.in"));
        Assert.Equal(ExecutionStatus.Failed, unwired.Status);
    }

    [Fact]
    public async Task LoopRunsItsBodyNTimes()
    {
        var (result, events) = await Run(Graph(["a:t.const:x", "l:t.loop:3", "body:t.upper", "end:t.upper"],
            "a.out>l.in", "l.loop>body.in", "body.out>l.feedback", "l.done>end.in"));

        Assert.Equal(ExecutionStatus.Success, result.Status);
        Assert.Equal(3, events.Count(e => e is NodeCompleted { NodeId: "body" }));
        Assert.Equal("X", result.PortValues[("end", "out")]);
    }

    [Fact]
    public async Task CancelledRunStops()
    {
        var executor = new GraphExecutor(registry);
        var started = new TaskCompletionSource();
        using var sub = executor.Events.Subscribe(e => { if (e is NodeStarted { NodeId: "w" }) started.TrySetResult(); });
        using var cts = new CancellationTokenSource();
        // The task is started but not awaited; cancellation comes only after w has started, so
        // cancelling a running node is covered.
        var run = executor.ExecuteAsync(Graph(["a:t.const:x", "w:t.wait"], "a.out>w.in"), ExecutionOptions.Default, cts.Token);

        await started.Task.WaitAsync(Wait);
        cts.Cancel();

        // ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run.WaitAsync(Wait));
    }

    [Fact]
    public async Task BreakpointPausesAndContinueResumes()
    {
        using var debug = new DebugController(registry);
        debug.SetBreakpoint("b", true);
        var hit = new TaskCompletionSource<BreakpointHit>();
        using var sub = debug.DebugEvents.Subscribe(e => { if (e is BreakpointHit h) hit.TrySetResult(h); });
        // The executor must receive the token from BeginRun, and the controller through the
        // ExecutionOptions with-expression, for breakpoints to apply.
        var token = debug.BeginRun(CancellationToken.None);
        var run = new GraphExecutor(registry).ExecuteAsync(Graph(["a:t.const:hi", "b:t.upper"], "a.out>b.in"),
            ExecutionOptions.Default with { Debug = debug }, token);

        var paused = await hit.Task.WaitAsync(Wait);
        // While paused, the hit exposes b's inputs and the run is still incomplete; Continue lets
        // it finish.
        Assert.Equal("hi", paused.Inputs["in"]);
        Assert.False(run.IsCompleted);
        debug.Continue();

        Assert.Equal("HI", (await run.WaitAsync(Wait)).PortValues[("b", "out")]);
    }

    [Fact]
    public async Task RunSingleRunsOneNodeWithGivenInputs()
    {
        using var debug = new DebugController(registry);

        var result = await debug.RunSingleAsync("b", Graph(["a:t.const:hi", "b:t.upper"], "a.out>b.in"),
            ExecutionOptions.Default, new Dictionary<string, object?> { ["in"] = "given" }, CancellationToken.None);

        Assert.Equal("GIVEN", result.Outputs["out"].Single().Payload);
    }
}
