using Evrizo.Infrastructure.Process;

namespace Evrizo.Mcp.Shared;

/// <summary>
/// Launches the shared server for an agent target.
/// </summary>
public interface ISharedServerLauncher
{
    /// <summary>The executable path this launcher starts.</summary>
    string Executable { get; }

    /// <summary>
    /// Returns the started process; logFile receives its output, since the detached server outlives
    /// the launching call.
    /// </summary>
    DetachedProcess Launch(SharedServerTarget target, string logFile);
}
