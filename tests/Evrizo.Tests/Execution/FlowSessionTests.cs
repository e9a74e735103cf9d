using Evrizo.Core.Execution;
using Evrizo.Core.Graph;
using Xunit;

namespace Evrizo.Tests.Execution;

public class FlowSessionTests
{
    [Fact]
    public async Task EachTriggerRunsTheFlowOnceAndStopEndsTheSession()
    {
        var nodes = ExecutionTestNodes.Registry();
        var sources = ExecutionTestNodes.Sources();
        // The resolver covers both registries, so the graph can hold the trigger source "t.manual"
        // next to ordinary nodes.
        var graph = new GraphModel(new NodeDefinitionResolver(nodes, sources));
        graph.AddNode("t.manual", 0, 0, "s");
        graph.AddNode("t.upper", 0, 0, "b");
        graph.Connect("s", "out", "b", "in");
        await using var session = new FlowSession(graph, nodes, sources, ExecutionOptions.Default);
        var runs = new List<ExecutionResult>();
        var two = new TaskCompletionSource();
        using var sub = session.Events.Subscribe(e =>
        {
            if (e is not GraphCompleted done) return;
            // Completions may arrive on different threads. The lock guards the list, and the
            // second completion releases the test.
            lock (runs) { runs.Add(done.Result); if (runs.Count == 2) two.TrySetResult(); }
        });

        await session.StartAsync(CancellationToken.None);
        session.FireManualTrigger("s");
        session.FireManualTrigger("s");
        // The timeouts turn a hang into a test failure.
        await two.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await session.StopAsync().WaitAsync(TimeSpan.FromSeconds(10));

        // Each trigger starts its own run, and each run sees "tick" upper-cased.
        Assert.All(runs, r => Assert.Equal("TICK", r.PortValues[("b", "out")]));
        Assert.Equal(2, runs.Count);
        Assert.True(session.Completion.IsCompletedSuccessfully);
        Assert.False(session.IsRunning);
    }
}
