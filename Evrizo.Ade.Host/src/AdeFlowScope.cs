namespace Evrizo.Ade.Host;

/// <summary>
/// The ambient "current project" for one async flow — makes a relative path
/// project-relative without threading the project through each read.
/// </summary>
/// <remarks>
/// <see cref="Enter"/> scopes a project onto the current async context, so
/// <see cref="ResolvePath"/> joins a relative path to it.
/// <c>AsyncLocal</c> flows into awaited child tasks.
/// </remarks>
internal static class AdeFlowScope
{
    static readonly AsyncLocal<string?> Project = new();

    /// <summary>The project the current flow is running in, or <c>null</c> outside one.</summary>
    public static string? CurrentProject => Project.Value;

    /// <summary>
    /// <paramref name="path"/> joined to the current project when it's relative and a
    /// project is set — otherwise just made a full path.
    /// </summary>
    public static string ResolvePath(string? path)
    {
        // Rooted paths ignore the current project and are only normalised.
        if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path)) return Path.GetFullPath(path!);
        var proj = CurrentProject;
        // Outside a project scope, a relative path resolves against the process working directory.
        return string.IsNullOrEmpty(proj) ? Path.GetFullPath(path) : Path.GetFullPath(path, proj);
    }

    /// <summary>
    /// Enters a project for the current async context. Disposing restores the
    /// previous project.
    /// </summary>
    public static IDisposable Enter(string project)
    {
        // The prior value is captured so nested Enter calls unwind to the outer project on
        // dispose.
        var previous = Project.Value;
        Project.Value = project;
        return new Reset(previous);
    }

    sealed class Reset(string? previous) : IDisposable
    {
        /// <summary>
        /// The value is restored rather than cleared, so disposing an inner scope keeps the outer
        /// project.
        /// </summary>
        public void Dispose() => Project.Value = previous;
    }
}
