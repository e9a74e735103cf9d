namespace Evrizo.Infrastructure.Process;

/// <summary>A process started by <see cref="DetachedProcessLauncher"/>, which outlives its starter.</summary>
/// <param name="Id">The process id.</param>
/// <param name="IsolatedFromParentJob">
/// True when the child left the starter's job: on Windows it broke away from the starter's job
/// object, elsewhere it runs in a session of its own. False means it may be ended together with
/// the session or job that started it.
/// </param>
public sealed record DetachedProcess(int Id, bool IsolatedFromParentJob);
