/*
 * Resolves a file name from a reply to absolute paths under a project. A rooted name, one that
 * already exists relative to the project, or one with . or .. segments gives that single path with
 * no search. Any other name is looked for as a suffix below every subdirectory, off the calling
 * thread.
 */
namespace Evrizo.Ade;

/// Finds every live project path selected by a reply's relative file name.
internal static class ReplyFilePath
{
    internal static async Task<string[]> Candidates(string path, string project)
    {
        var combined = Path.GetFullPath(path, project);
        if (Path.IsPathRooted(path) || File.Exists(combined) || Directory.Exists(combined)
            || path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .Any(static part => part is "." or ".."))
            return [combined];
        return await Task.Run(() => Search(path, project));
    }

    /// Search ordinary project subdirectories without following symbolic link targets.
    /// Dot directories and build/dependency output are omitted.
    private static string[] Search(string suffix, string project)
    {
        var pending = new Stack<string>();
        pending.Push(project);
        var matches = new List<string>();
        var options = new EnumerationOptions
        {
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.ReparsePoint
        };
        while (pending.TryPop(out var directory))
        {
            // A directory that vanishes or denies access during the walk is skipped, and the walk
            // goes on with the rest.
            try
            {
                var candidate = Path.GetFullPath(suffix, directory);
                if (File.Exists(candidate)) matches.Add(candidate);
                // Hidden entries and reparse points such as symbolic links are skipped, as are
                // dot-named, bin, obj, node_modules and artifacts directories, so their subtrees
                // are never visited.
                foreach (var child in Directory.EnumerateDirectories(directory, "*", options))
                {
                    var name = Path.GetFileName(child);
                    if (!name.StartsWith('.') && name is not ("bin" or "obj" or "node_modules" or "artifacts"))
                        pending.Push(child);
                }
            }
            catch (DirectoryNotFoundException) { } catch (UnauthorizedAccessException) { }
        }
        return SortedSnapshot.By(matches, static path => path, StringComparer.Ordinal);
    }
}
