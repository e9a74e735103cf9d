using Evrizo.Core.Serialization;
using Xunit;

namespace Evrizo.Tests.Core;

public class FlowFileTests
{
    /// <summary>
    /// This text exercises the parts that break easily: a "|" block, a "|-" block whose ": " and
    /// "#" must stay text, a quoted "on", a timestamp with fractional seconds and an offset, and a
    /// capacity override.
    /// </summary>
    private const string Yaml = """
        schemaVersion: "0.1"
        id: sample
        name: Sample
        description: |
          Two lines
          of text.
        createdAt: "2026-03-01T10:00:00.25+01:00"
        variables:
          greeting: "on"
        nodes:
          - id: a
            typeId: test.step
            parameters:
              text: |-
                first: 1
                  second # not a comment
            ui:
              x: 10.5
              y: 20
          - id: b
            typeId: test.step
        connections:
          - id: c1
            fromNode: a
            fromPort: out
            toNode: b
            toPort: in
            capacity: 4
        """;

    private readonly GraphSerializer serializer = new();

    [Fact]
    public void YamlConvertedToJsonAndBackGivesTheSameDocument()
    {
        var doc = serializer.Deserialize(Yaml, ModelTestNodes.Registry());
        var json = serializer.Serialize(doc with { Format = FlowFormat.Json });
        var fromJson = serializer.Deserialize(json, ModelTestNodes.Registry());

        Assert.Equal(FlowFormat.Yaml, doc.Format);
        Assert.Equal(FlowFormat.Json, fromJson.Format);
        // Serializing both documents back to YAML makes any field lost on the JSON hop show up as
        // a text difference.
        Assert.Equal(serializer.Serialize(doc), serializer.Serialize(fromJson with { Format = FlowFormat.Yaml }));
        // "|-" drops the final newline but keeps the inner indentation.
        Assert.Equal("first: 1\n  second # not a comment", fromJson.Graph.Nodes[0].Parameters["text"]);
        Assert.Equal(4, fromJson.Graph.Connections[0].CapacityOverride);
        Assert.Equal(doc.Metadata, fromJson.Metadata);
        // Because "on" is quoted, it stays the string "on" and is not read as a boolean.
        Assert.Equal("on", fromJson.Variables["greeting"]);
    }

    /// <summary>
    /// The cases fail at successive stages: YAML parsing, the schema version, node type lookup, and
    /// connection targets.
    /// </summary>
    [Theory]
    [InlineData("nodes: [a", "malformed YAML")]
    [InlineData("schemaVersion: \"9\"\nid: x", "unsupported schemaVersion '9'")]
    [InlineData("schemaVersion: \"0.1\"\nid: x\nnodes:\n  - id: a\n    typeId: nope", "unknown node type 'nope'")]
    [InlineData("schemaVersion: \"0.1\"\nid: x\nnodes:\n  - id: a\n    typeId: test.step\nconnections:\n  - id: c1\n    fromNode: a\n    fromPort: out\n    toNode: gone\n    toPort: in", "Unknown target node 'gone'")]
    public void UnreadableFlowGivesFlowFormatExceptionWithItsReason(string text, string reason)
    {
        var error = Assert.Throws<FlowFormatException>(() => serializer.Deserialize(text, ModelTestNodes.Registry()));
        Assert.Contains(reason, error.Message);
    }
}
