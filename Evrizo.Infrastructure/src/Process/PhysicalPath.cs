using System.Diagnostics.CodeAnalysis;

namespace Evrizo.Infrastructure.Process;

/// <summary>
/// The physical location of a path: absolute, with every symbolic link along it (directories as
/// well as the file itself) replaced by its final target.
/// </summary>
public static class PhysicalPath
{
    /// <summary>
    /// Walks the path one segment at a time from its root, so a link in a parent directory is
    /// resolved before the segments below it. Segments that do not exist, or cannot be read, are
    /// kept as written. Null stays null.
    /// </summary>
    [return: NotNullIfNotNull(nameof(path))]
    public static string? Resolve(string? path)
    {
        if (path is null)
        {
            return null;
        }

        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full) ?? "";
        var segments = full[root.Length..].Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries);

        var current = root;
        foreach (var segment in segments)
        {
            current = Path.Combine(current, segment);
            try
            {
                var target = Directory.Exists(current)
                    ? Directory.ResolveLinkTarget(current, returnFinalTarget: true)
                    : File.Exists(current)
                        ? File.ResolveLinkTarget(current, returnFinalTarget: true)
                        : null;
                if (target is not null)
                {
                    current = Path.GetFullPath(target.FullName);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        return current;
    }
}
