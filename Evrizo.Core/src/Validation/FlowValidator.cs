/*
 * Validates a flow document in stages and returns all diagnostics in a deterministic order.
 * Contract checks run first, and if any of them reports an unknown type or bad wiring, validation
 * stops there. Otherwise it appends loop diagnostics, then scope findings as errors, then per-edge
 * capacity errors, then template-reference errors taken from node parameters. The registry given
 * to the constructor is shared by the contract, loop and scope passes. Both exits go through
 * Sorted, so the order does not depend on which pass found a problem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Execution;
using Evrizo.Core.Graph;
using Evrizo.Core.Serialization;

namespace Evrizo.Core.Validation;

/// <summary>
/// Structural and semantic validator for flow documents.
/// </summary>
public sealed class FlowValidator : IFlowValidator
{
    private readonly INodeRegistry _registry;

    public FlowValidator(INodeRegistry registry)
    {
        _registry = registry;
    }

    public IReadOnlyList<FlowDiagnostic> Validate(FlowDocument flow)
    {
        ArgumentNullException.ThrowIfNull(flow);
        var graph = flow.Graph;
        // This id lookup is used only for the template-reference checks. ToDictionary throws if
        // two nodes share an Id.
        var nodesById = graph.Nodes.ToDictionary(n => n.Id);
        var diagnostics = new List<FlowDiagnostic>();

        // Hard-contract checks come first: the loop and scope passes create every node and follow
        // every connection, so they run only when all types are known and all wiring is sound.
        diagnostics.AddRange(ContractValidation.Validate(graph, _registry));
        // Other contract codes, such as ContractNames, are kept in the results but do not stop the
        // later passes.
        if (diagnostics.Any(d => d.Code is DiagnosticCodes.UnknownTypeId or DiagnosticCodes.ContractWiring))
        {
            return Sorted(diagnostics);
        }

        // Loop diagnostics.
        diagnostics.AddRange(LoopValidation.Collect(graph, _registry));

        // Scope structural/containment rules, reported as errors.
        var loopAnalysis = LoopValidation.Analyze(graph, _registry);
        // The loop analysis is computed apart from the loop diagnostics so that scope analysis can
        // tell when a scope begin or end sits inside a loop.
        var scope = ScopeAnalysis.Analyze(graph, _registry, loopAnalysis);
        foreach (var finding in scope.Findings)
        {
            // Each finding becomes one error attached to its first node id. If the finding lists
            // no node ids, the error has no node.
            diagnostics.Add(new FlowDiagnostic(
                DiagnosticSeverity.Error,
                DiagnosticCodes.ScopeCodeFor(finding.Kind),
                finding.NodeIds.FirstOrDefault(),
                Detail: finding.Detail));
        }

        // Capacity limits: a connection may override the per-edge message capacity, but
        // never below 1.
        foreach (var connection in graph.Connections)
        {
            // A null override keeps the default capacity and passes. An override of 0 or -1 adds
            // an error with no node id, so after sorting it appears before the node-attached
            // errors.
            if (connection.CapacityOverride is { } capacity && capacity <= 0)
            {
                diagnostics.Add(new FlowDiagnostic(
                    DiagnosticSeverity.Error,
                    DiagnosticCodes.EdgeCapacity,
                    Detail: $"Edge {connection.Id} capacity must be > 0 (was {connection.CapacityOverride})."));
            }
        }

        foreach (var node in graph.Nodes)
        {
            // Every node's parameters are scanned, even when earlier passes have already reported
            // errors.
            AddTemplateRefDiagnostics(node, nodesById, diagnostics);
        }

        return Sorted(diagnostics);
    }

    private static IReadOnlyList<FlowDiagnostic> Sorted(List<FlowDiagnostic> diagnostics)
    {
        // A missing NodeId or Port sorts as an empty string, so diagnostics without them come
        // first. Ordinal comparison keeps the order independent of culture.
        return diagnostics
            .OrderBy(d => d.NodeId ?? string.Empty, StringComparer.Ordinal)
            .ThenBy(d => d.Port ?? string.Empty, StringComparer.Ordinal)
            .ThenBy(d => d.Code, StringComparer.Ordinal)
            .ThenBy(d => d.Message, StringComparer.Ordinal)
            .ToList();
    }

    private static void AddTemplateRefDiagnostics(
        NodeModel node,
        IReadOnlyDictionary<string, NodeModel> nodesById,
        List<FlowDiagnostic> diagnostics)
    {
        // Parameters are visited in ordinal key order, so one node's template errors are added in
        // a fixed order. Null values carry no references and are skipped.
        foreach (var (_, value) in node.Parameters.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            if (value is null)
            {
                continue;
            }

            foreach (var reference in TemplateResolver.ClassifyReferences(value))
            {
                switch (reference.Kind)
                {
                    // In these interpolated strings each quadrupled brace prints as a double
                    // brace, so a Raw value of a..b appears as '{{a..b}}'.
                    case TemplateRefKind.Malformed:
                        diagnostics.Add(new FlowDiagnostic(
                            DiagnosticSeverity.Error,
                            DiagnosticCodes.BadTemplateRef,
                            node.Id,
                            Detail: $"Malformed template reference '{{{{{reference.Raw}}}}}': expected '{{{{nodeId.portName}}}}' or '{{{{var.NAME}}}}'."));
                        break;
                    case TemplateRefKind.Secret:
                        // Secrets are credential-refs only, never template-substituted.
                        diagnostics.Add(new FlowDiagnostic(
                            DiagnosticSeverity.Error,
                            DiagnosticCodes.BadTemplateRef,
                            node.Id,
                            Detail: $"Forbidden template reference '{{{{{reference.Raw}}}}}': secrets cannot be substituted into parameters; use a credentialRef."));
                        break;
                    case TemplateRefKind.Node:
                        // A node reference is checked only for whether the named node exists
                        // anywhere in the graph.
                        if (!nodesById.TryGetValue(reference.NodeId!, out var source))
                        {
                            diagnostics.Add(new FlowDiagnostic(
                                DiagnosticSeverity.Error,
                                DiagnosticCodes.BadTemplateRef,
                                node.Id,
                                Detail: $"Template reference '{{{{{reference.Raw}}}}}' points to unknown node '{reference.NodeId}'."));
                        }
                        else if (source.Outputs.All(p => p.Name != reference.Port))
                        {
                            // The port is matched by exact name against the source's declared
                            // outputs. For example, {{a.out}} on a node a whose only output is
                            // 'result' produces this error.
                            diagnostics.Add(new FlowDiagnostic(
                                DiagnosticSeverity.Error,
                                DiagnosticCodes.BadTemplateRef,
                                node.Id,
                                Detail: $"Template reference '{{{{{reference.Raw}}}}}': node '{reference.NodeId}' has no output port '{reference.Port}'."));
                        }
                        break;
                    // Var references add no diagnostic in this method.
                    case TemplateRefKind.Var:
                        // Unknown variables are not diagnosed here.
                        break;
                }
            }
        }
    }
}
