namespace Evrizo.Core.Abstractions;

/// <summary>A process-scope operation returned with a node's result.</summary>
public abstract record ScopeOp
{
    private ScopeOp()
    {
    }

    /// <summary>
    /// Opens a scope around a started, still suspended process. The engine takes ownership of the
    /// handle with <see cref="Transfer"/>; an op that is never transferred (the result failed or
    /// the run ended first) disposes the handle on <see cref="Dispose"/>.
    /// </summary>
    /// <param name="KillStrategyKeyword">How the scope ends the process: "graceful", "force", ...</param>
    /// <param name="GraceSeconds">How long a graceful end waits before killing.</param>
    public sealed record Open(ScopeMarker Marker, IProcessHandle Handle, string KillStrategyKeyword, int GraceSeconds)
        : ScopeOp, IDisposable
    {
        private int _state;

        public string KillStrategy => KillStrategyKeyword;

        /// <summary>Hands the handle to the scope owner; later disposal of this op leaves it alone.</summary>
        public void Transfer() => Interlocked.CompareExchange(ref _state, 1, 0);

        public void Dispose()
        {
            if (Interlocked.CompareExchange(ref _state, 2, 0) == 0)
                Handle.Dispose();
        }
    }

    /// <summary>Closes the scope <paramref name="ScopeId"/>, ending its process.</summary>
    public sealed record Close(string ScopeId) : ScopeOp;
}
