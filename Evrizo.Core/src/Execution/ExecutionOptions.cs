using Evrizo.Core.Abstractions;
using Evrizo.Core.Debug;

namespace Evrizo.Core.Execution;

/// <summary>
/// Run-start options. A record so a caller can copy the defaults with <c>with</c>; the
/// properties are settable because callers also adjust a copy after making it.
/// </summary>
public sealed record ExecutionOptions
{
    /// <summary>The shared defaults. Copy them with <c>with</c> rather than setting them.</summary>
    public static ExecutionOptions Default { get; } = new();

    /// <summary>How many node activations may run at once; must be &gt; 0.</summary>
    public int MaxDegreeOfParallelism { get; set; } = Environment.ProcessorCount;

    /// <summary>The most activations one run may start before it is stopped; must be &gt; 0.</summary>
    public int StepCap { get; set; } = 100_000;

    /// <summary>Messages an edge holds before its producer is held back, unless the
    /// connection overrides it.</summary>
    public int EdgeCapacity { get; set; } = 16;

    /// <summary>How long a cancelled run waits for its running nodes to settle.</summary>
    public TimeSpan SettleTimeout { get; set; } = TimeSpan.FromSeconds(5);

    public IClock Clock { get; set; } = SystemClock.Instance;

    /// <summary>Resolves <c>{{var.NAME}}</c> in node parameters.</summary>
    public IVariableSource? Variables { get; set; }

    /// <summary>The debugger the run pauses for, if any.</summary>
    public IDebugCoordinator? Debug { get; set; }

    /// <summary>Publish <see cref="NodeStatusReported"/> progress events.</summary>
    public bool EmitNodeStatus { get; set; }

    /// <summary>Publish the live output of the nodes that write it.</summary>
    public bool EmitNodeActivity { get; set; }
}
