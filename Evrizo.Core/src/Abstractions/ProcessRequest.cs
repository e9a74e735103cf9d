namespace Evrizo.Core.Abstractions;

/// <summary>A program to run and how.</summary>
/// <param name="FileName">The executable, a path or a name looked up on PATH.</param>
/// <param name="Arguments">One entry per argument; runners quote them as the platform needs.</param>
/// <param name="WorkingDirectory">Blank means the runner's current directory.</param>
/// <param name="Environment">Variables set on top of the inherited environment.</param>
/// <param name="StandardInput">Text written to the program's stdin, which is then closed.</param>
/// <param name="TimeoutMilliseconds">0 means no timeout.</param>
/// <param name="MaxOutputBytes">Cap on each captured stream; 0 means no cap.</param>
/// <param name="TreatCancellationAsSuccess">On cancellation, return what was captured instead of
/// throwing.</param>
/// <param name="RawArgumentLine">An already quoted argument line used instead of
/// <paramref name="Arguments"/> (Windows only).</param>
/// <param name="EnvironmentOverlay">Variables a host adds last, over <paramref name="Environment"/>.</param>
/// <param name="Demuxed">Capture stdout and stderr as separate streams.</param>
public sealed record ProcessRequest(
    string FileName,
    IReadOnlyList<string> Arguments,
    string? WorkingDirectory = null,
    IReadOnlyDictionary<string, string>? Environment = null,
    string? StandardInput = null,
    int TimeoutMilliseconds = 0,
    int MaxOutputBytes = 0,
    bool TreatCancellationAsSuccess = false,
    string? RawArgumentLine = null,
    IReadOnlyDictionary<string, string>? EnvironmentOverlay = null,
    bool Demuxed = false)
{
    /// <summary>Drop inherited <c>EVRIZO_CREDENTIAL_*</c> variables before starting the program.</summary>
    public bool StripCredentialEnvironment { get; init; }
}
