namespace Evrizo.Core.Abstractions;

/// <summary>Turns a command as the user wrote it into the executable to start.</summary>
public interface IExecutableResolver
{
    ExecutableResolution Resolve(string command, string? workingDirectory);
}
