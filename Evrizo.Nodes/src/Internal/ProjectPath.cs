using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Internal;

/// <summary>Makes a node's path parameter a full path.</summary>
internal static class ProjectPath
{
    /// <summary>
    /// Through <paramref name="via"/> (the node's file system or process runner) when it is an
    /// <see cref="IProjectPathResolver"/>, as in the ADE host, where a relative path joins the
    /// running flow's project; otherwise against the current directory.
    /// </summary>
    public static string Full(object via, string path) =>
        via is IProjectPathResolver resolver ? resolver.ResolvePath(path) : Path.GetFullPath(path);
}
