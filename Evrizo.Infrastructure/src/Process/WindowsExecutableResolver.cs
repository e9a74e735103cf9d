using Evrizo.Core.Abstractions;

namespace Evrizo.Infrastructure.Process;

/// <summary>
/// Finds the file CreateProcess should start for a command, the way a Windows shell would: a
/// command with a directory part is taken relative to the working directory, a bare name is
/// looked for in the working directory and then on PATH, and a name without an extension is
/// tried with the PATHEXT extensions CreateProcess can start directly (.exe and .com).
/// </summary>
public sealed class WindowsExecutableResolver : IExecutableResolver
{
    private static readonly string[] StartableExtensions = [".exe", ".com"];

    public ExecutableResolution Resolve(string command, string? workingDirectory)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return ExecutableResolution.NotFound("command is empty");
        }

        var baseDirectory = string.IsNullOrWhiteSpace(workingDirectory)
            ? Environment.CurrentDirectory
            : workingDirectory;
        var hasDirectory = command.IndexOfAny(['\\', '/']) >= 0 || Path.IsPathRooted(command);
        IEnumerable<string> directories = hasDirectory
            ? [baseDirectory]
            : new[] { baseDirectory }.Concat(SearchPath());

        foreach (var directory in directories)
        {
            foreach (var candidate in Candidates(Path.Combine(directory, command)))
            {
                if (File.Exists(candidate))
                {
                    return ExecutableResolution.Found(Path.GetFullPath(candidate));
                }
            }
        }

        return ExecutableResolution.NotFound($"executable not found: {command}");
    }

    /// <summary>The path itself when it names an extension, else the path with each startable
    /// extension that PATHEXT lists, in PATHEXT order.</summary>
    private static IEnumerable<string> Candidates(string path)
    {
        if (Path.HasExtension(path))
        {
            return [path];
        }

        var pathExt = Environment.GetEnvironmentVariable("PATHEXT");
        var extensions = string.IsNullOrWhiteSpace(pathExt)
            ? StartableExtensions
            : pathExt.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(e => StartableExtensions.Contains(e, StringComparer.OrdinalIgnoreCase))
                .ToArray();
        return extensions.Select(e => path + e);
    }

    private static IEnumerable<string> SearchPath() =>
        (Environment.GetEnvironmentVariable("PATH") ?? "")
        .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(d => d.Trim('"'));
}
