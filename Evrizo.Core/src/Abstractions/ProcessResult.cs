namespace Evrizo.Core.Abstractions;

/// <summary>How a program run ended and what it printed.</summary>
public sealed record ProcessResult(
    int ExitCode,
    string StdOut,
    string StdErr,
    bool TimedOut = false,
    bool StdOutTruncated = false,
    bool StdErrTruncated = false);
