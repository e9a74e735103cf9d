namespace Evrizo.Core.Abstractions;

/// <summary>Outcome of looking up a command: the path to run, or why there is none.</summary>
public sealed record ExecutableResolution(bool Ok, string? ResolvedPath, string? Error = null)
{
    public static ExecutableResolution Found(string path) => new(true, path);

    public static ExecutableResolution NotFound(string error) => new(false, null, error);
}
