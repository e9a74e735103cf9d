using Evrizo.Core.Graph;
using Evrizo.Core.Layout;
using Xunit;

namespace Evrizo.Tests.Core;

public class LayeredLayoutTests
{
    [Fact]
    public void ChainIsPlacedLeftToRightWithoutOverlap()
    {
        var registry = ModelTestNodes.Registry();
        var graph = new GraphModel(registry);
        // Added out of chain order, all at one spot.
        foreach (var id in new[] { "c", "a", "b" }) graph.AddNode("test.step", 0, 0, id);
        graph.Connect("a", "out", "b", "in");
        graph.Connect("b", "out", "c", "in");
        // Sizes come from the same registry, so the overlap checks use the widths the layout used.
        var size = NodeSizeProvider.For(graph, registry);

        var at = LayeredLayout.Compute(graph, size);

        // Each node's right edge (X plus width) must not pass the next node's X. A straight chain
        // stays on one row.
        Assert.True(at["a"].X + size("a").W <= at["b"].X);
        Assert.True(at["b"].X + size("b").W <= at["c"].X);
        Assert.Equal(at["a"].Y, at["c"].Y);
    }
}
