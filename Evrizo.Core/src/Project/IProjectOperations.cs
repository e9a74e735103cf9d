namespace Evrizo.Core.Project;

/// <summary>
/// Project mutation seam for v2 routes. Implementations can preserve existing
/// v1 project semantics without exposing the v1 facade through v2 contracts.
/// </summary>
public interface IProjectOperations
{
    Task<string> CreateFlowAsync(string root, string name, CancellationToken ct);
    /// <summary>
    /// Takes the existing flow path and a bare new name, not a target path.
    /// </summary>
    Task<RenameFlowResult> RenameFlowAsync(string root, string flowPath, string newName, CancellationToken ct);
    /// <summary>
    /// The force flag is passed straight to the implementation; this contract defines no meaning
    /// for it.
    /// </summary>
    Task DeleteFlowAsync(string root, string flowPath, bool force, CancellationToken ct);
}
