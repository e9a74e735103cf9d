/*
 * Picks between two registries by asking the source registry first, so a type-id known to both is
 * always answered from the source side and never reaches the node registry.
 */
using System.Collections.Generic;
using Evrizo.Core.Abstractions;

namespace Evrizo.Core.Execution
{
    // A source-aware INodeDefinitionProvider: source type-ids resolve from the
    // ITriggerSourceRegistry (their inputs are parameter-independent), everything
    // else delegates to the node registry.
    public sealed class NodeDefinitionResolver : INodeDefinitionProvider
    {
        private readonly INodeRegistry _nodes;
        private readonly ITriggerSourceRegistry _sources;

        public NodeDefinitionResolver(INodeRegistry nodes, ITriggerSourceRegistry sources)
        {
            _nodes = nodes;
            _sources = sources;
        }

        public bool IsSource(string typeId)
        {
            return _sources.IsSource(typeId);
        }

        public NodeDefinition GetDefinition(string typeId)
        {
            // A type-id unknown to both falls through to the node registry, which decides what
            // happens then.
            return _sources.IsSource(typeId) ? _sources.GetDefinition(typeId) : _nodes.GetDefinition(typeId);
        }

        public IReadOnlyList<PortDescriptor> ResolveInputs(string typeId, IReadOnlyDictionary<string, string> parameters)
        {
            if (_sources.IsSource(typeId))
            {
                // Source inputs come straight from the registered definition, so the parameters
                // argument is ignored for source type-ids.
                return _sources.GetDefinition(typeId).Inputs;
            }

            return _nodes.ResolveInputs(typeId, parameters);
        }
    }
}
