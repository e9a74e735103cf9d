using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Evrizo.Core.Abstractions;

/// <summary>
/// A trigger node (chain entry point). It produces the rows and constraints that
/// downstream core nodes and mappers consume.
///
/// <para>Correctness-first: the engine gathers every trigger's rows and passes the full set to all
/// downstream core nodes at once. Trigger nodes do not chain off each other in v1. They also do not
/// run any DB query, HTTP request, or other I/O themselves (that is a core node, which can be
/// cancelled). <see cref="TriggerRunContext.Gate"/> lets a manual trigger surface its busy/idle
/// state (<see cref="IManualTriggerGate"/>).</para>
///
/// <para>Singleton instances (held by the trigger registry) must be stateless — per-run data goes in
/// the <see cref="TriggerRunContext"/> argument.</para>
/// </summary>
public interface ITriggerNode
{
    /// <summary>Static, selector/engine-only metadata — the same shape a column or
    /// value-pair mapper node uses. The built-in trigger <c>OutputType</c>s
    /// (<see cref="TriggerTypes.TableOutputType"/>, <see cref="TriggerTypes.CustomOutputType"/>) are
    /// defined on <see cref="Nodes.TriggerTypeDefinition"/>. They are <b>declared, never inferred</b>:
    /// the engine does not sample a trigger's output to discover these.</summary>
    TriggerTypeDefinition Metadata { get; }

    /// <summary>
    /// Runs the trigger and returns its output rows. <paramref name="inputRows"/> is
    /// a <b>declared</b> input type only — the built-in triggers never query for input rows
    /// themselves and ignore the argument. The engine always passes an empty collection
    /// (<see cref="TableData.Empty"/>) — there is no producer that supplies real input rows yet.
    /// </summary>
    ValueTask<TableData> Run(
        TableData inputRows,
        TriggerRunContext context,
        CancellationToken cancellationToken);
}

/// <summary>Per-run inputs handed to a trigger node by the engine.</summary>
public sealed record TriggerRunContext(
    string NodeId,
    IReadOnlyDictionary<string, string> Parameters,
    IClock Clock,
    IManualTriggerGate Gate);
