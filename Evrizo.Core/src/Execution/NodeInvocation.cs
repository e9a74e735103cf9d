using Evrizo.Core.Abstractions;
using Evrizo.Core.Graph;

namespace Evrizo.Core.Execution;

/// <summary>
/// What the scheduler does around one activation: gather the inputs it dequeued, resolve its
/// parameters (<c>{{node.port}}</c> read at the activation's correlation cut down to the
/// producer's loop scope, and <c>{{var.NAME}}</c>), and stamp the consumed messages' metadata
/// onto every message it emits so correlations flow downstream.
/// </summary>
internal static class NodeInvocation
{
    /// <summary>The connection feeding each (node, input port).</summary>
    public static IReadOnlyDictionary<(string ToNode, string ToPort), ConnectionModel> ConnectionsByInput(GraphModel graph)
    {
        var byInput = new Dictionary<(string ToNode, string ToPort), ConnectionModel>();
        foreach (var c in graph.Connections) byInput[(c.ToNode, c.ToPort)] = c;
        return byInput;
    }

    /// <summary>
    /// The activation's inputs. A required wired input with no message is an error, unless the
    /// node tolerates missing inputs or fires on any one of them.
    /// </summary>
    public static IReadOnlyDictionary<string, Message> GatherFromDequeued(
        IReadOnlyDictionary<(string ToNode, string ToPort), ConnectionModel> byInput,
        NodeModel node, IReadOnlyDictionary<string, Message> dequeued, bool tolerateMissing, bool anyOf)
    {
        if (!tolerateMissing && !anyOf)
        {
            foreach (var p in node.Inputs)
            {
                if (p.Required && byInput.ContainsKey((node.Id, p.Name)) && !dequeued.ContainsKey(p.Name))
                    throw new InvalidOperationException($"Node '{node.Id}': required input '{p.Name}' produced no value.");
            }
        }
        return new Dictionary<string, Message>(dequeued, StringComparer.Ordinal);
    }

    /// <summary>The node's parameters with every reference substituted. A node reference with
    /// no value at this correlation, or an undefined variable, is an error.</summary>
    public static IReadOnlyDictionary<string, string> ResolveParameters(NodeModel node, PortValueStore store,
        IVariableSource? variables, Correlation ac, LoopValidation loops)
    {
        bool Lookup(string refNode, string refPort, out object? payload)
        {
            if (!store.TryGetMessage(refNode, refPort, ac.RestrictTo(loops.OutputLoopSet(refNode, refPort)), out var message))
                throw new InvalidOperationException($"Template reference '{{{{{refNode}.{refPort}}}}}' has no value.");
            payload = message!.Payload;
            return true;
        }
        return Resolve(node, variables, Lookup);
    }

    /// <summary>A trigger source's parameters: only <c>{{var.NAME}}</c> is substituted, since a
    /// source runs outside any logical run.</summary>
    public static IReadOnlyDictionary<string, string> ResolveSourceParameters(NodeModel node, IVariableSource? variables) =>
        Resolve(node, variables, null);

    /// <summary>The metadata of everything the activation read: its input messages and the
    /// messages behind its template references.</summary>
    public static IReadOnlyList<MessageMetadata> ConsumedMetadata(NodeModel node, IReadOnlyDictionary<string, Message> inputs,
        PortValueStore store, Correlation ac, LoopValidation loops)
    {
        var consumed = new List<MessageMetadata>();
        foreach (var p in node.Inputs)
            if (inputs.TryGetValue(p.Name, out var m)) consumed.Add(m.Metadata);
        var seen = new HashSet<(string, string)>();
        foreach (var value in node.Parameters.Values)
        {
            if (value is null) continue;
            foreach (var (refNode, refPort) in TemplateResolver.ExtractReferences(value))
            {
                if (!seen.Add((refNode, refPort))) continue;
                if (store.TryGetMessage(refNode, refPort, ac.RestrictTo(loops.OutputLoopSet(refNode, refPort)), out var r))
                    consumed.Add(r!.Metadata);
            }
        }
        return consumed;
    }

    /// <summary>Every output message carries the merged consumed metadata under its own keys.</summary>
    public static NodeResult WrapResult(NodeResult result, IReadOnlyList<MessageMetadata> consumed, MetadataReducers reducers)
    {
        if (consumed.Count == 0 || result.Outputs is null) return result;
        var merged = reducers.Merge(consumed);
        var outputs = new Dictionary<string, IReadOnlyList<Message>>(result.Outputs.Count, StringComparer.Ordinal);
        foreach (var (port, messages) in result.Outputs)
            outputs[port] = messages.Select(m => m with { Metadata = Overlay(merged, m.Metadata) }).ToList();
        return result with { Outputs = outputs };
    }

    private static MessageMetadata Overlay(MessageMetadata under, MessageMetadata over)
    {
        var result = under;
        foreach (var key in over.Keys)
            if (over.TryGet(key, out var value)) result = result.With(key, value);
        return result;
    }

    private static IReadOnlyDictionary<string, string> Resolve(NodeModel node, IVariableSource? variables, TemplateResolver.NodeLookup? lookup)
    {
        var resolved = new Dictionary<string, string>(node.Parameters.Count, StringComparer.Ordinal);
        foreach (var (name, value) in node.Parameters)
            resolved[name] = value is null ? value! : TemplateResolver.Resolve(value, variables, lookup);
        return resolved;
    }
}
