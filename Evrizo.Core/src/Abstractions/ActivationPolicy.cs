namespace Evrizo.Core.Abstractions;

/// <summary>How a node's inputs combine into one activation.</summary>
public enum ActivationKind
{
    /// <summary>Wait for every listed port.</summary>
    AllOf,
    /// <summary>Fire on whichever listed port has a message.</summary>
    AnyOf,
}

/// <summary>Which inputs an activation waits for, returned by <see cref="INode.ActivationFor"/>.</summary>
/// <param name="TolerateMissing">With <see cref="ActivationKind.AllOf"/>, ports that can no longer
/// receive a message are left out instead of making the activation impossible.</param>
public sealed record ActivationPolicy(ActivationKind Kind, IReadOnlyList<string> Ports, bool TolerateMissing = false)
{
    public static ActivationPolicy AllOf(params string[] ports) => new(ActivationKind.AllOf, ports);

    public static ActivationPolicy AllOfOptional(params string[] ports) => new(ActivationKind.AllOf, ports, true);

    public static ActivationPolicy AnyOf(params string[] ports) => new(ActivationKind.AnyOf, ports);
}
