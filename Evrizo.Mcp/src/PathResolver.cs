using Evrizo.Core.Abstractions;

namespace Evrizo.Mcp;

/// <summary>
/// Resolves the paths a tool is given against the project root the server serves.
/// </summary>
public sealed class PathResolver : IProjectPathResolver
{
    public PathResolver(string root)
    {
        Root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
    }

    /// <summary>The project root, absolute and without a trailing separator.</summary>
    public string Root { get; }

    /// <summary>Relative paths resolve against <see cref="Root"/>; absolute paths stay as they are.</summary>
    public string ResolvePath(string path) => Path.GetFullPath(path, Root);
}
