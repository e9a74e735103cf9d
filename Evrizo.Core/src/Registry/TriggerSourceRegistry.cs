/*
 * Keeps one factory per trigger-source type-id, filled by Register and read by the lookups.
 * GetDefinition and Create both go through Factory, so an unregistered type-id makes them throw
 * UnknownNodeTypeException while IsSource just returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evrizo.Core.Abstractions;
namespace Evrizo.Core.Registry
{
    public sealed class TriggerSourceRegistry : ITriggerSourceRegistry, INodeDefinitionProvider
    {
        private readonly Dictionary<string, ITriggerSourceFactory> _factories =
            new Dictionary<string, ITriggerSourceFactory>();

        public void Register(ITriggerSourceFactory factory)
        {
            var definition = factory.Definition;
            // Null, empty or whitespace-only type-ids are rejected before the duplicate check, so
            // they never become dictionary keys.
            if (string.IsNullOrWhiteSpace(definition.TypeId))
            {
                throw new ArgumentException("Source typeId must be non-empty.", nameof(factory));
            }

            // Duplicates throw instead of overwriting, so the first factory registered for a
            // type-id stays in place.
            if (_factories.ContainsKey(definition.TypeId))
            {
                throw new ArgumentException(
                    $"A source with typeId '{definition.TypeId}' is already registered.", nameof(factory));
            }

            _factories.Add(definition.TypeId, factory);
        }

        public bool IsSource(string typeId)
        {
            return _factories.ContainsKey(typeId);
        }

        public NodeDefinition GetDefinition(string typeId)
        {
            return Factory(typeId).Definition;
        }

        public ITriggerSource Create(string typeId)
        {
            return Factory(typeId).Create();
        }

        public IReadOnlyList<NodeDefinition> AvailableSources
        {
            // Builds a new list on each read, so a caller's list is not changed by later Register
            // calls.
            get { return _factories.Values.Select(f => f.Definition).ToList(); }
        }

        private ITriggerSourceFactory Factory(string typeId)
        {
            ITriggerSourceFactory factory;
            if (!_factories.TryGetValue(typeId, out factory))
            {
                throw new UnknownNodeTypeException(typeId);
            }

            return factory;
        }
    }
}
