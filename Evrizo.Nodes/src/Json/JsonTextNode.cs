/*
 * Turns whatever arrives on the "in" port into JSON text, optionally walks a JSON Pointer into it,
 * and emits the chosen rendering on "result". ExecuteAsync first reduces the payload to a string
 * and checks the render mode. Unwrap without a pointer takes a fast path where non-JSON input is
 * passed through. Every other case requires valid JSON, parses it, resolves the pointer and hands
 * the element to the renderer.
 */
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Evrizo.Nodes.Http;
using Evrizo.Core.Abstractions;
using Evrizo.Nodes.Internal;

namespace Evrizo.Nodes.Json;

/// <summary>Renders a JSON value to text, optionally extracting one field via an RFC 6901 JSON Pointer.</summary>
public sealed class JsonTextNode : INode
{
    /// <summary>
    /// Matched case-insensitively, so a render value of "Pretty" passes the check and reaches the
    /// renderer as typed.
    /// </summary>
    private static readonly HashSet<string> Modes = new(StringComparer.OrdinalIgnoreCase)
    { "unwrap", "compact", "pretty" };
    public NodeDescriptor Descriptor { get; } = new(
        "json.text", "JSON to Text",
        "Renders a JSON input to text, optionally extracting one field by RFC 6901 JSON Pointer.",
        "Json", "json");

    public IReadOnlyList<PortDescriptor> Inputs { get; } = new[]
    {
        new PortDescriptor("in", PortKind.Json),
    };

    public IReadOnlyList<PortDescriptor> Outputs { get; } = new[]
    {
        new PortDescriptor("result", PortKind.Text),
    };

    public IReadOnlyList<ParameterDescriptor> Parameters { get; } = new[]
    {
        new ParameterDescriptor("extractPointer", PortKind.Text, Required: false, Label: "Extract (JSON Pointer)",
            Description: "RFC 6901 pointer into the input, e.g. /data/0/text. Empty = the whole value."),
        new ParameterDescriptor("render", PortKind.Text, DefaultValue: "unwrap", Label: "Render", Editor: ParameterEditor.Dropdown,
            Options: new[] { "unwrap", "compact", "pretty" },
            Description: "unwrap: strings unquoted, else raw JSON. compact: whitespace-free JSON. pretty: indented JSON."),
    };

    /// <summary>
    /// Reduces any payload to a string before probing: null becomes the literal null, strings and
    /// JsonElements keep their text, and other objects are serialized by their runtime type.
    /// </summary>
    private static string Normalize(object? payload) => payload switch
    {
        null => "null",
        string s => s,
        JsonElement el => el.GetRawText(),
        _ => JsonSerializer.Serialize(payload, payload.GetType()),
    };

    private static JsonElement Parse(string json)
    {
        // Clone copies the root out of the document, so the returned element stays usable after
        // the using disposes it.
        using var doc = JsonDocument.Parse(json);
        return doc.RootElement.Clone();
    }

    private static Task<NodeResult> Ok(string text) =>
        Task.FromResult(NodeResult.Emit("result", text));

    private static Task<NodeResult> Fail(string error) =>
        Task.FromResult(NodeResult.Failure(error));

    public Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct)
    {
        var raw = Normalize(input.Payload("in"));
        var render = (input.Param("render") ?? "unwrap").Trim();
        // Unlike render, the pointer is not trimmed, so a value of only spaces counts as a pointer
        // and goes on to validation.
        var pointer = input.Param("extractPointer") ?? "";

        if (!Modes.Contains(render))
        {
            return Fail($"render must be one of unwrap, compact, pretty, got '{render}'");
        }

        // Fast path: unwrap with no pointer is just "parse whatever arrived".
        if (pointer.Length == 0 && render.Equals("unwrap", StringComparison.OrdinalIgnoreCase))
        {
            return JsonProbe.TryExtract(raw, out var clean)
                ? Ok(JsonExtraction.Unwrap(Parse(clean)))
                : Ok(raw); // non-JSON text passes through untouched
        }

        if (!JsonProbe.TryExtract(raw, out var json))
        {
            return Fail("input is not valid JSON");
        }

        // The document stays alive until the method returns, which covers the Render call that
        // reads the resolved element.
        using var doc = JsonDocument.Parse(json);
        var element = doc.RootElement;
        if (pointer.Length > 0)
        {
            if (!JsonPointer.IsValid(pointer, out var ptrErr))
            {
                return Fail(ptrErr);
            }

            if (!JsonPointer.TryResolve(doc.RootElement, pointer, out element, out var failAt))
            {
                return Fail($"extractPointer '{pointer}' did not match the input (failed at '{failAt}')");
            }
        }

        return Ok(JsonExtraction.Render(element, render));
    }
}
