namespace Evrizo.Core.Abstractions;

/// <summary>
/// The runner's (and UI's) view of the registered trigger-source types — a
/// registered trigger-source TYPE is its own, separate classification, populated
/// by whichever composition root can see trigger-source implementations.
/// </summary>
public interface ITriggerSourceRegistry : INodeDefinitionProvider
{
    /// <summary>Registers one source type factory (its <see cref="ITriggerSourceFactory.Definition"/>
    /// <c>Type</c> keys the lookup).</summary>
    void Register(ITriggerSourceFactory factory);

    /// <summary>Whether <paramref name="typeId"/> is a registered trigger-source type.</summary>
    bool IsSource(string typeId);

    /// <summary>Constructs a fresh source instance for <paramref name="typeId"/>.</summary>
    ITriggerSource Create(string typeId);

    /// <summary>Descriptors of every registered source type — the UI's
    /// "add a source" palette list.</summary>
    IReadOnlyList<NodeDefinition> AvailableSources { get; }

}
