namespace Evrizo.Core.Abstractions;

/// Turns a possibly relative path into a resolved one.
public interface IProjectPathResolver
{
    /// <summary>
    /// Returns the resolved form of a path that may be relative to the project.
    /// </summary>
    string ResolvePath(string path);
}
