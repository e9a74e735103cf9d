namespace Evrizo.Core.Abstractions;

/// <summary>
/// Factory for a source type — constructs a fresh <see cref="ITriggerSource"/>
/// per call (state isolation, same reasoning as <see cref="INodeExecutorFactory"/>).
/// </summary>
public interface ITriggerSourceFactory
{
    /// <summary>
    /// Its Type value is the key ITriggerSourceRegistry.Register files this factory under.
    /// </summary>
    NodeDefinition Definition { get; }
    /// <summary>
    /// Must return a new instance on every call so that no state is shared between source runs.
    /// </summary>
    ITriggerSource Create();
}
