namespace Evrizo.Core.Abstractions;

/// <summary>
/// A merge the engine carries out itself in the non-blocking and gather modes, without executing
/// the node.
/// </summary>
public interface IOwnerInlineMerge
{
    MergeMode ResolveMergeMode(IReadOnlyDictionary<string, string> parameters);
}
