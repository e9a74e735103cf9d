using Evrizo.Core.Abstractions;

namespace Evrizo.Core.Execution;

/// <summary>What is known of one wired input or template reference of an activation.</summary>
internal enum InputState
{
    /// <summary>Its producer may still deliver.</summary>
    Pending,

    /// <summary>A message (or a stored value) is there.</summary>
    Satisfied,

    /// <summary>Its producer ran and emitted nothing on that port.</summary>
    Empty,

    /// <summary>Its producer can never deliver: it was skipped, failed, or its branch was not taken.</summary>
    Impossible,
}

/// <summary>What decides one node's readiness: its activation kind, the inputs that are wired,
/// the ports an AnyOf node fires on, and the <c>{{node.port}}</c> references in its parameters.</summary>
internal sealed record NodeReadiness(string NodeId, ActivationKind Kind, IReadOnlyList<string> ConnectedInputs,
    IReadOnlyList<string> AnyOfPorts, IReadOnlyList<(string Node, string Port)> TemplateRefs, bool TolerateMissing);

/// <summary>
/// Per (node, correlation), the state of every wired input and template reference, and from it
/// whether the activation is ready, can never run (impossible), or has every input resolved but
/// some empty (fail-loud: it runs so the node itself reports what is missing).
/// <list type="bullet">
/// <item>AllOf: ready when every wired input and reference is satisfied; impossible when any is
/// impossible.</item>
/// <item>AllOf tolerating missing inputs: ready when no input is pending and one is satisfied;
/// impossible when none is satisfied, none pending, and one is impossible.</item>
/// <item>AnyOf: ready when one of its ports is satisfied; impossible when all are dead.</item>
/// </list>
/// An impossible reference makes any node impossible.
/// </summary>
internal sealed class ReadinessTracker
{
    private readonly Dictionary<string, NodeReadiness> _nodes;
    private readonly Dictionary<(string NodeId, Correlation Mc), State> _states = new();

    private sealed class State
    {
        public readonly Dictionary<string, InputState> Inputs = new(StringComparer.Ordinal);
        public readonly Dictionary<(string Node, string Port), InputState> Refs = new();
    }

    public ReadinessTracker(IReadOnlyList<NodeReadiness> nodes)
    {
        _nodes = nodes.ToDictionary(n => n.NodeId, StringComparer.Ordinal);
    }

    /// <summary>Creates the activation's state, taking each reference's state from what the
    /// run already holds.</summary>
    public void Materialize(string nodeId, Correlation mc, Func<string, string, InputState> pullTemplateState)
    {
        if (GetState(nodeId, mc) is not { } state) return;
        foreach (var key in state.Refs.Keys.ToList())
            if (state.Refs[key] == InputState.Pending) state.Refs[key] = pullTemplateState(key.Node, key.Port);
    }

    public bool IsNodeReady(string nodeId, Correlation mc)
    {
        if (!_nodes.TryGetValue(nodeId, out var node) || GetState(nodeId, mc) is not { } state) return false;
        if (state.Refs.Values.Any(s => s != InputState.Satisfied)) return false;
        if (node.Kind == ActivationKind.AnyOf)
            return node.AnyOfPorts.Any(p => state.Inputs[p] == InputState.Satisfied);
        if (!node.TolerateMissing)
            return state.Inputs.Values.All(s => s == InputState.Satisfied);
        return state.Inputs.Values.All(s => s != InputState.Pending)
               && (state.Inputs.Count == 0 || state.Inputs.Values.Any(s => s == InputState.Satisfied));
    }

    public bool IsNodeImpossible(string nodeId, Correlation mc)
    {
        if (!_nodes.TryGetValue(nodeId, out var node) || GetState(nodeId, mc) is not { } state) return false;
        if (state.Refs.Values.Any(s => s == InputState.Impossible)) return true;
        if (node.Kind == ActivationKind.AnyOf)
            return node.AnyOfPorts.Count > 0 && node.AnyOfPorts.All(p => IsDead(state.Inputs[p]));
        if (!node.TolerateMissing)
            return state.Inputs.Values.Any(s => s == InputState.Impossible);
        return state.Inputs.Count > 0
               && state.Inputs.Values.All(IsDead)
               && state.Inputs.Values.Any(s => s == InputState.Impossible);
    }

    /// <summary>Not ready and not impossible, but nothing is pending any more and something
    /// came back empty.</summary>
    public bool IsFailLoudCandidate(string nodeId, Correlation mc)
    {
        if (!_nodes.TryGetValue(nodeId, out var node) || node.Kind == ActivationKind.AnyOf) return false;
        if (GetState(nodeId, mc) is not { } state) return false;
        if (IsNodeReady(nodeId, mc) || IsNodeImpossible(nodeId, mc)) return false;
        var all = state.Inputs.Values.Concat(state.Refs.Values).ToList();
        return all.All(s => s != InputState.Pending) && all.Any(s => s == InputState.Empty);
    }

    /// <summary>The wired input will never receive a message at this correlation.</summary>
    public bool IsInputDeadTerminal(string nodeId, string port, Correlation mc) =>
        GetState(nodeId, mc) is { } state && state.Inputs.TryGetValue(port, out var s) && IsDead(s);

    public bool AreTemplateRefsReady(string nodeId, Correlation mc) =>
        GetState(nodeId, mc) is { } state && state.Refs.Values.All(s => s == InputState.Satisfied);

    public bool AnyTemplateRefDead(string nodeId, Correlation mc) =>
        GetState(nodeId, mc) is { } state && state.Refs.Values.Any(IsDead);

    public void OnMessageCommitted(string nodeId, string port, Correlation mc) => SetInput(nodeId, port, mc, InputState.Satisfied, force: true);

    public void OnProducerImpossible(string nodeId, string port, Correlation mc) => SetInput(nodeId, port, mc, InputState.Impossible, force: false);

    public void OnProducerProducedEmpty(string nodeId, string port, Correlation mc) => SetInput(nodeId, port, mc, InputState.Empty, force: false);

    /// <summary>A routing output not taken rules its consumers out, like an impossible producer.</summary>
    public void OnProducerRoutedSkip(string nodeId, string port, Correlation mc) => SetInput(nodeId, port, mc, InputState.Impossible, force: false);

    public void OnTemplateRefCommitted(string consumer, string refNode, string refPort, Correlation mc) =>
        SetRef(consumer, refNode, refPort, mc, InputState.Satisfied, force: true);

    public void OnTemplateRefEmpty(string consumer, string refNode, string refPort, Correlation mc) =>
        SetRef(consumer, refNode, refPort, mc, InputState.Empty, force: false);

    public void OnTemplateRefImpossible(string consumer, string refNode, string refPort, Correlation mc) =>
        SetRef(consumer, refNode, refPort, mc, InputState.Impossible, force: false);

    /// <summary>Forgets every activation's state (a session's next logical run).</summary>
    public void Clear() => _states.Clear();

    private static bool IsDead(InputState s) => s is InputState.Empty or InputState.Impossible;

    private void SetInput(string nodeId, string port, Correlation mc, InputState value, bool force)
    {
        if (GetState(nodeId, mc) is not { } state || !state.Inputs.TryGetValue(port, out var current)) return;
        if (force || current == InputState.Pending) state.Inputs[port] = value;
    }

    private void SetRef(string consumer, string refNode, string refPort, Correlation mc, InputState value, bool force)
    {
        if (GetState(consumer, mc) is not { } state || !state.Refs.TryGetValue((refNode, refPort), out var current)) return;
        if (force || current == InputState.Pending) state.Refs[(refNode, refPort)] = value;
    }

    private State? GetState(string nodeId, Correlation mc)
    {
        if (_states.TryGetValue((nodeId, mc), out var state)) return state;
        if (!_nodes.TryGetValue(nodeId, out var node)) return null;
        state = new State();
        foreach (var p in node.ConnectedInputs) state.Inputs[p] = InputState.Pending;
        foreach (var r in node.TemplateRefs) state.Refs[r] = InputState.Pending;
        _states[(nodeId, mc)] = state;
        return state;
    }
}
