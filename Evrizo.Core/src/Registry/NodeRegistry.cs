using System;
using System.Collections.Generic;
using System.Linq;
using Evrizo.Core.Abstractions;
namespace Evrizo.Core.Registry
{
    /// <summary>
    /// The node catalogue: maps each node typeId to its factory. Keys are exact, case-sensitive
    /// strings; the map is not synchronised, so registration belongs before runs and editors read
    /// it.
    /// </summary>
    public sealed class NodeRegistry : INodeRegistry
    {
        private readonly Dictionary<string, INodeFactory> _factories =
            new Dictionary<string, INodeFactory>();

        public void Register(INodeFactory factory)
        {
            var definition = factory.Definition;
            if (string.IsNullOrWhiteSpace(definition.TypeId))
            {
                throw new ArgumentException("Node typeId must be non-empty.", nameof(factory));
            }

            // A duplicate typeId is rejected rather than replaced, so the first registration for a
            // typeId wins.
            if (_factories.ContainsKey(definition.TypeId))
            {
                throw new ArgumentException(
                    $"A node with typeId '{definition.TypeId}' is already registered.", nameof(factory));
            }

            _factories.Add(definition.TypeId, factory);
        }

        public IReadOnlyList<NodeDefinition> AvailableNodes
        {
            // Builds a fresh list on each read, in registration order.
            get { return _factories.Values.Select(f => f.Definition).ToList(); }
        }

        public NodeDefinition GetDefinition(string typeId)
        {
            return Factory(typeId).Definition;
        }

        /// <summary>A fresh node instance on every call.</summary>
        public INode Create(string typeId)
        {
            return Factory(typeId).Create();
        }

        /// <summary>Whether the type is a flow's entry (flow input) node; false for unknown types.</summary>
        public bool IsFlowEntry(string typeId)
        {
            return _factories.TryGetValue(typeId, out var factory) && factory.Create() is IFlowEntry;
        }

        /// <summary>Whether the type is a flow's result node; false for unknown types.</summary>
        public bool IsFlowResult(string typeId)
        {
            return _factories.TryGetValue(typeId, out var factory) && factory.Create() is IFlowResult;
        }

        /// <summary>
        /// The input ports a node of this type has with these parameters: resolved by the node when
        /// its inputs depend on them, else the declared inputs.
        /// </summary>
        public IReadOnlyList<PortDescriptor> ResolveInputs(string typeId, IReadOnlyDictionary<string, string> parameters)
        {
            var node = Create(typeId);
            return node is IDynamicPorts dynamic ? dynamic.ResolveInputs(parameters) : node.Inputs;
        }

        /// <summary>
        /// Looks up the factory for a typeId; an unregistered typeId throws
        /// UnknownNodeTypeException rather than returning null.
        /// </summary>
        private INodeFactory Factory(string typeId)
        {
            if (!_factories.TryGetValue(typeId, out var factory))
            {
                throw new UnknownNodeTypeException(typeId);
            }

            return factory;
        }
    }
}
