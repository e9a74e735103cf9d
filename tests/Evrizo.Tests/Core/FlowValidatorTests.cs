using Evrizo.Core.Graph;
using Evrizo.Core.Registry;
using Evrizo.Core.Serialization;
using Evrizo.Core.Validation;
using Xunit;

namespace Evrizo.Tests.Core;

public class FlowValidatorTests
{
    [Fact]
    public void NodeTypeTheRegistryLacksIsReportedNotThrown()
    {
        // Loaded where the type is known, validated where it is not (another program's registry).
        var graph = new GraphModel(ModelTestNodes.Registry());
        graph.AddNode("test.step", 0, 0, "a");
        var doc = new FlowDocument(new FlowMetadata("f", null, "", default, default), graph, new Dictionary<string, string>());

        // The same document is clean under the registry it was built with.
        Assert.Empty(new FlowValidator(ModelTestNodes.Registry()).Validate(doc));
        // An empty registry lacks "test.step", which yields exactly one finding tied to node "a".
        var finding = Assert.Single(new FlowValidator(new NodeRegistry()).Validate(doc));
        Assert.Equal((DiagnosticCodes.UnknownTypeId, "a"), (finding.Code, finding.NodeId));
    }
}
